using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    public static partial class PelbeVanFixedAssets
    {
        /// <summary>
        /// Sell, scrap or otherwise remove an asset. The accumulated depreciation leaves the books,
        /// the cost leaves with it, and what was received goes to whatever ledger the user names;
        /// the difference is profit or loss on disposal. Depreciation is run up to the day before
        /// first so that the asset does not leave the register carrying depreciation it never received.
        /// </summary>
        public static async Task<string> DisposeAsync(
            int assetId, DateTime on, double saleValue, string proceedsAccountId,
            int yearStartMonth, IPelbeVanNumberSource numbers, string cs = "")
        {
            // A sale value of zero is a write-off and needs no proceeds account.
            if (saleValue < 0) throw new ArgumentException("The sale value cannot be negative.");
            if (saleValue > 0 && string.IsNullOrWhiteSpace(proceedsAccountId))
                throw new ArgumentException("Choose the account that received the money.");
            var assets = await ListAsync(true, cs);
            var a = assets.FirstOrDefault(x => x.Id == assetId)
                ?? throw new InvalidOperationException("No such asset.");
            if (a.Status != "active") throw new InvalidOperationException("This asset has already been disposed of.");
            if (a.UseDate is { } d && on < d) throw new ArgumentException("The asset cannot be disposed of before it was put to use.");

            // The catch-up charge up to the day before is posted in its own journal. The asset is
            // then read again so the accumulated figure includes it.
            await PostRunAsync(on.AddDays(-1), yearStartMonth, numbers,
                new[] { assetId }, cs);
            assets = await ListAsync(true, cs);
            a = assets.First(x => x.Id == assetId);

            string gainId = await PelbeVanBooks.EnsureLedgerAsync(DisposalLedger, 12, 108, numbers, cs);
            string proceedsName = saleValue > 0
                ? await PelbeVanBooks.LedgerNameAsync(proceedsAccountId, cs) : "";
            double accumulated = a.AccumulatedDep;
            var lines = new List<JournalLine>();
            // Lift it off the books at the value it has in them: the accumulated amount out against
            // the cost. An asset with no accumulated ledger is simply written off at its book value.
            if (a.AccumAccountId != "")
            {
                // Example: cost 50000, accumulated 30000, sold for 25000. This gives Dr
                // accumulated 30000, Cr cost 50000, Dr proceeds 25000 and Cr gain 5000, so both
                // sides total 55000. Without an accumulated ledger, the runs credited the cost
                // ledger, so only the book value is left in it to credit.
                lines.Add(new JournalLine(a.AccumAccountId, a.AccumAccount, accumulated, 0, a.Name, ""));
                lines.Add(new JournalLine(a.AssetAccountId, a.AssetAccount, 0, a.Cost, a.Name, ""));
            }
            else
                lines.Add(new JournalLine(a.AssetAccountId, a.AssetAccount, 0, a.BookValue, a.Name, ""));
            if (saleValue > 0)
                lines.Add(new JournalLine(proceedsAccountId, proceedsName, saleValue, 0, a.Name, ""));
            // A positive difference is credited as a gain and a negative one debited as a loss;
            // zero adds no line.
            double gain = Math.Round(saleValue - a.BookValue, 2);
            if (gain > 0) lines.Add(new JournalLine(gainId, DisposalLedger, 0, gain, a.Name, ""));
            else if (gain < 0) lines.Add(new JournalLine(gainId, DisposalLedger, -gain, 0, a.Name, ""));

            string jvno = await numbers.NextJournalNoAsync();
            if (!await PelbeVanBooks.PostJournalAsync(jvno, on, "Disposal of " + a.Name, lines, "Asset disposal", cs))
                throw new InvalidOperationException("The disposal journal could not be saved. If the books are locked for that date, choose a later date.");
            await PelbeVanDb.MySQLWorkAsync(
                $"UPDATE `{AssetTable}` SET `status` = 'disposed', `disposed_on` = '{on:yyyy-MM-dd}', " +
                $"`disposal_value` = {N(saleValue)}, " +
                $"`disposal_jvno` = '{PelbeVanDb.MEs(jvno)}' WHERE `id` = {assetId};", "", cs);
            return jvno;
        }

        public static async Task UndoDisposalAsync(int assetId, string cs = "")
        {
            var a = (await ListAsync(true, cs)).FirstOrDefault(x => x.Id == assetId)
                ?? throw new InvalidOperationException("No such asset.");
            // An asset that is already active has nothing to undo.
            if (a.Status == "active") return;
            // The catch-up run posted before the disposal stays in place; it can be undone
            // separately once the asset is active again.
            if (a.DisposalJvno != "" && !await PelbeVanBooks.DeleteJournalAsync(a.DisposalJvno, cs))
                throw new InvalidOperationException("The disposal journal could not be removed. If the books are locked for that date, unlock them first.");
            await PelbeVanDb.MySQLWorkAsync(
                $"UPDATE `{AssetTable}` SET `status` = 'active', `disposed_on` = NULL, `disposal_value` = 0, " +
                $"`disposal_jvno` = '' WHERE `id` = {assetId};", "", cs);
        }

        /// <summary>
        /// The period, asset by asset, in the layout of the formal schedule: what each had at the
        /// start, what was added, what was taken out, and what it had at the end — once for cost and
        /// once for accumulated depreciation. An asset taken in during the period has nothing at the
        /// beginning; one disposed of has nothing at the end.
        /// </summary>
        public static async Task<List<ScheduleRow>> ScheduleAsync(DateTime from, DateTime to, string cs = "")
        {
            var assets = await ListAsync(true, cs);
            var dep = new List<(int Id, DateTime To, double Amount)>();
            await using (var c = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs)))
            {
                await c.OpenAsync();
                await using (var cmd = new MySqlCommand(
                    $"SELECT `asset_id`, DATE_FORMAT(`to_date`, '%Y-%m-%d'), `amount` FROM `{DepTable}`;", c))
                await using (var r = await cmd.ExecuteReaderAsync())
                    while (await r.ReadAsync())
                        dep.Add((r.GetInt32(0), DateTime.ParseExact(r.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture), r.GetDouble(2)));
            }

            var rows = new List<ScheduleRow>();
            foreach (var a in assets)
            {
                // An asset counts as taken in on its date of use, else its purchase date; with
                // neither, it counts as held from the start.
                DateTime owned = a.UseDate ?? a.PurchaseDate ?? DateTime.MinValue;
                if (owned > to) continue;                               // bought after the period
                if (a.DisposedOn is { } gone && gone < from) continue;  // sold before it began

                // Charged before the period is opening depreciation plus the lines ending before
                // from. A line is placed in a period by its end date only.
                double before = a.OpeningDep + dep.Where(x => x.Id == a.Id && x.To < from).Sum(x => x.Amount);
                double during = dep.Where(x => x.Id == a.Id && x.To >= from && x.To <= to).Sum(x => x.Amount);
                // An asset taken in during the period opens at nothing, so everything charged on
                // it so far lands in the period.
                bool bought = owned >= from;
                bool soldInYear = a.DisposedOn is { } gone2 && gone2 >= from && gone2 <= to;
                var row = new ScheduleRow
                {
                    AssetId = a.Id, Code = a.Code, Asset = a.Name, Category = a.Category,
                    Method = a.Method, Rate = a.Rate,
                    OpeningCost = bought ? 0 : a.Cost,
                    Additions = bought ? a.Cost : 0,
                    OpeningDep = bought ? 0 : Math.Round(before, 2),
                    DepForPeriod = Math.Round(bought ? during + before : during, 2)
                };
                // All of the asset's depreciation leaves with it, so its closing cost and closing
                // depreciation are both zero.
                if (soldInYear) { row.Disposals = a.Cost; row.DepOnDisposals = Math.Round(row.OpeningDep + row.DepForPeriod, 2); }
                row.ClosingCost = Math.Round(row.OpeningCost + row.Additions - row.Disposals, 2);
                row.ClosingDep = Math.Round(row.OpeningDep + row.DepForPeriod - row.DepOnDisposals, 2);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Null stays null; otherwise the text must be exactly yyyy-MM-dd.
        /// </summary>
        internal static DateTime? ReadDate(MySqlDataReader r, int i) =>
            r.IsDBNull(i) ? null : DateTime.ParseExact(r.GetString(i), "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}

using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Net.NetworkInformation;
using static ZendeRix.cs.PelbeVanDb;
using static ZendeRix.cs.ZendeRixHelper;

namespace ZendeRix.Helper {
    /// <summary>Cleans up parties whose ledger balance carries a fractional remainder.
    /// WriteOff posts a balanced journal per party clearing that remainder: one leg at the party and the opposite leg at
    /// Discount Allowed (-8) or Discount Received (-9), each for the same amount.</summary>
    public static class DecimalBalanceWriteOffHelper {
        public const string DiscountAllowedAccountId = "-8";
        public const string DiscountReceivedAccountId = "-9";

        private const int ChunkSize = 100;

        public sealed record PartyRow(string AccId, string Name, string Kind, double Balance, double Fraction);

        /// <summary>Parties (customer / supplier) whose stored fractional balance (Fraction = current_balance -
        /// TRUNCATE(current_balance, 0)) is >= 0.0005 in absolute value, read from the balance row without
        /// cost centre and location. Biggest offence first.</summary>
        public static async Task<List<PartyRow>> FindAsync() {
            // Only the balance row without cost centre and location is scanned.
            const string sql = "SELECT `acc_id`, `current_balance` FROM `account_balance` WHERE `cost_centre` = '' AND `loc_id` = '' " +
                               "AND `current_balance` <> TRUNCATE(`current_balance`, 0);";
            // Both discount accounts must exist before anything is read, since every write-off
            // posts its other leg to one of them.
            if (await MySQLStringAsync("SELECT COUNT(*) FROM `accounts` WHERE `id` IN ('-8','-9');") != "2") {
                throw new InvalidOperationException("Discount Allowed (-8) and/or Discount Received (-9) is missing from the accounts master; nothing was scanned.");
            }
            Dictionary<string, double> fractional = new(StringComparer.Ordinal);
            await foreach ((string id, double balance) in MySQLStreamAsync(sql, x => (x[0].ToString() ?? "", x[1] is DBNull ? 0.0 : Convert.ToDouble(x[1])))) {
                // Rows with an empty id are ignored. A repeated acc_id keeps the last balance
                // read.
                if (!string.IsNullOrEmpty(id)) fractional[id] = balance;
            }
            List<PartyRow> rows = [];
            // With no fractional balances, the customer and supplier tables are not read at all.
            if (fractional.Count == 0) return rows;
            await foreach ((string id, string name) in MySQLStreamAsync("SELECT `id`, `Name` FROM `customer`;", x => (x[0].ToString() ?? "", x[1] is DBNull ? "" : x[1].ToString() ?? ""))) {
                AddIfFractional(id, name, "Customer");
            }
            await foreach ((string id, string name) in MySQLStreamAsync("SELECT `SupplierId`, `Supplier` FROM `supplier`;", x => (x[0].ToString() ?? "", x[1] is DBNull ? "" : x[1].ToString() ?? ""))) {
                AddIfFractional(id, name, "Supplier");
            }
            return rows.OrderByDescending(x => Math.Abs(x.Fraction)).ThenBy(x => x.Name).ToList();

            void AddIfFractional(string id, string name, string kind) {
                if (!fractional.TryGetValue(id, out double balance)) return;
                // The remainder keeps the sign of the balance and is rounded to 4 places: -12.30
                // gives -0.3, 45.6789 gives 0.6789. Binary noise such as 12.00003 falls under
                // 0.0005 and is dropped.
                double frac = Math.Round(balance - Math.Truncate(balance), 4);
                if (Math.Abs(frac) < 0.0005) return;
                rows.Add(new PartyRow(id, name, kind, Math.Round(balance, 4), frac));
            }
        }

        /// <summary>Posts one balanced write-off journal per selected row (party leg and -8/-9 leg) against journal
        /// vouchers reserved from invoiceno.journal and numbered per VoucherRefMode.journal, then applies the
        /// matching deltas to account_balance. Inserts are chunked at 100 rows. Rows whose fraction is below the
        /// threshold are skipped.</summary>
        public static async Task<(int posted, bool ok)> WriteOffAsync(List<PartyRow>? rows) {
            // The threshold is checked again so rows built elsewhere cannot post near-zero
            // journals. A null list posts nothing and reports success.
            List<PartyRow> work = rows?.Where(r => Math.Abs(r.Fraction) >= 0.0005).ToList() ?? [];
            if (work.Count == 0) return (0, true);

            // Reserve a block of journal voucher numbers from invoiceno.journal.
            string scope = MEs(PelbeVanBranchScope.CounterPref(VoucherRefMode.journal));
            if (!long.TryParse(await MySQLStringAsync($"UPDATE `invoiceno` SET `journal` = `journal` + {work.Count} WHERE `global_pref` = '{scope}'; " +
                                                      $"SELECT `journal` FROM `invoiceno` WHERE `global_pref` = '{scope}';", "", true), NumberStyles.Integer, CultureInfo.InvariantCulture, out long firstOfBlock)) {
                throw new InvalidOperationException("Could not reserve journal voucher numbers (invoiceno.journal).");
            }
            // The UPDATE raises the counter by the row count and returns the new value, so the
            // reserved block ends there. Example: counter 500, 3 rows → counter becomes 503,
            // vouchers 501, 502, 503.
            long next = firstOfBlock - work.Count + 1;
            string date = DateTime.Today.ToString("yyyy-MM-dd");
            string details = MEs(JsonConvert.SerializeObject(new AccTransMoreDetails { Note = "Decimal balance write-off" }, ZendeRixHelper.JsonSettings));
            int posted = 0;
            for (int i = 0; i < work.Count; i += ChunkSize) {
                List<PartyRow> chunk = work.Skip(i).Take(ChunkSize).ToList();
                List<string> values = new(chunk.Count * 2);
                List<(string, double, double, DateTime)> deltas = new(chunk.Count * 2);
                foreach (PartyRow item in chunk) {
                    // Both legs carry this same positive amount, so every voucher balances.
                    double magnitude = Math.Round(Math.Abs(item.Fraction), 4);
                    string amtStr = magnitude.ToString(CultureInfo.InvariantCulture);
                    string jvno = MEs(ApplyInvoiceNoPrefixSuffix(VoucherRefMode.journal, (next++).ToString(CultureInfo.InvariantCulture)));
                    string name = MEs(item.Name);
                    // A zero fraction cannot reach here after the filter, so every row takes one
                    // of the two branches.
                    bool fracPositive = item.Fraction > 0;

                    // Positive remainder: credit the party and debit Discount Allowed (-8).
                    // Negative remainder: debit the party and credit Discount Received (-9).
                    string otherAcc = fracPositive ? DiscountAllowedAccountId : DiscountReceivedAccountId;
                    string otherName = fracPositive ? "Discount Allowed" : "Discount Received";
                    string note = MEs("Decimal balance write-off - " + otherName);
                    string partyDr = fracPositive ? "0" : amtStr;
                    string partyCr = fracPositive ? amtStr : "0";
                    string otherDr = fracPositive ? amtStr : "0";
                    string otherCr = fracPositive ? "0" : amtStr;

                    values.Add($"('{date}', '{partyDr}', '{partyCr}', 'WriteOff', '{name}', '{note}', '{jvno}', " +
                               $"'{MEs(item.AccId)}', '', '{details}')");
                    values.Add($"('{date}', '{otherDr}', '{otherCr}', 'WriteOff', '{otherName}', '{note}', '{jvno}', " +
                               $"'{otherAcc}', '', '{details}')");
                    // Each delta mirrors its journal leg's debit and credit, so the ledger and
                    // account_balance move together.
                    deltas.Add((item.AccId, fracPositive ? 0 : magnitude, fracPositive ? magnitude : 0, DateTime.Today));
                    deltas.Add((otherAcc, fracPositive ? magnitude : 0, fracPositive ? 0 : magnitude, DateTime.Today));
                }
                string query = "INSERT INTO `journal` (`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`, `ParticulerId`, `ac`, `moredetails`) " +
                               "VALUES " + string.Join(", ", values) + ";";
                // A failed chunk stops the run. Earlier chunks stay posted, and the voucher
                // numbers reserved for the unposted rows are not handed back.
                if (!await MySQLWorkAsync(query)) return (posted, false);
                // Balances are adjusted only after the chunk's journal insert succeeded, so stored
                // balances never lead the journal.
                await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(deltas, 1);
                posted += chunk.Count;
            }
            return (posted, true);
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Foreign currency.
    ///
    /// <para>The home currency is in <c>pelbevan_pref</c> and every figure in the books is in it. Here
    /// is what a party deals in: a rate per day per currency (so an old invoice is worked out at the
    /// rate of the day it was made, not today's), the rate a document was stamped with, and the
    /// counter rate applied to billing.</para>
    ///
    /// <para>The difference between the books and a recomputation at a later rate is the exchange
    /// gain or loss, posted by a revaluation.</para>
    /// </summary>
    public static partial class PelbeVanForex
    {
        public const string RateTable     = "pelbevan_fx_rate";
        public const string PartyTable    = "pelbevan_fx_party";
        public const string DocRateTable  = "pelbevan_fx_doc_rate";
        public const string RevalTable    = "pelbevan_fx_reval";
        public const string CounterTable  = "pelbevan_fx_counter";
        public const string ExchangeTable = "pelbevan_fx_exchange";

        /// <summary>The ledger an exchange gain or loss is posted to.</summary>
        public const string GainLossLedger = "Exchange Gain or Loss";

        /// <summary>The ledger id of cash in hand.</summary>
        public const string CashLedgerId = "0";

        internal static readonly string[] CreateSql = new[]
        {
            // rate_date makes a rate a fact on a day rather than a setting.
            $"CREATE TABLE IF NOT EXISTS `{RateTable}` " +
            "(`currency` char(3) NOT NULL, " +
            "`rate_date` date NOT NULL, " +
            "`rate` double NOT NULL, " +
            "`source` varchar(20) NOT NULL DEFAULT 'manual', " +
            "PRIMARY KEY (`currency`, `rate_date`)) " +
            "ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // One row per party, which makes "what currency is this account in" a single-table
            // lookup.
            $"CREATE TABLE IF NOT EXISTS `{PartyTable}` " +
            "(`party_id` varchar(45) NOT NULL, " +
            "`kind` varchar(12) NOT NULL DEFAULT '', " +
            "`currency` char(3) NOT NULL, " +
            "PRIMARY KEY (`party_id`)) " +
            "ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // Documents stamped with the rate they were made at, so that a later change of rate
            // does not restate booked figures.
            $"CREATE TABLE IF NOT EXISTS `{DocRateTable}` " +
            "(`party_id` varchar(45) NOT NULL, " +
            "`doc_ref` varchar(120) NOT NULL, " +
            "`rate` double NOT NULL, " +
            "PRIMARY KEY (`party_id`, `doc_ref`)) " +
            "ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // Each revaluation is remembered, so it can be undone and so that revaluing again does
            // not re-post the same difference.
            $"CREATE TABLE IF NOT EXISTS `{RevalTable}` " +
            "(`id` int NOT NULL AUTO_INCREMENT, " +
            "`jvno` varchar(45) NOT NULL, " +
            "`on_date` date NOT NULL, " +
            "`party_id` varchar(45) NOT NULL, " +
            "`currency` char(3) NOT NULL, " +
            "`foreign_balance` double NOT NULL, " +
            "`home_balance` double NOT NULL, " +
            "`rate` double NOT NULL, " +
            "`difference` double NOT NULL, " +
            "PRIMARY KEY (`id`), KEY `idx_fxr_party` (`party_id`), KEY `idx_fxr_jvno` (`jvno`)) " +
            "ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // The counter rate, per currency.
            $"CREATE TABLE IF NOT EXISTS `{CounterTable}` " +
            "(`currency` char(3) NOT NULL, " +
            "`accept` tinyint(1) NOT NULL DEFAULT 1, " +
            "`mode` varchar(10) NOT NULL DEFAULT 'amount', " +
            "`margin` double NOT NULL DEFAULT 0, " +
            "PRIMARY KEY (`currency`)) " +
            "ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // Foreign cash changed into a cash or bank account.
            $"CREATE TABLE IF NOT EXISTS `{ExchangeTable}` " +
            "(`id` int NOT NULL AUTO_INCREMENT, `ex_date` date NOT NULL, `currency` char(3) NOT NULL, " +
            "`foreign_amt` double NOT NULL, `booked` double NOT NULL, `received` double NOT NULL, " +
            "`to_acc` varchar(45) NOT NULL, `jvno` varchar(45) NOT NULL, " +
            "`note` varchar(200) NOT NULL DEFAULT '', " +
            "PRIMARY KEY (`id`), KEY `idx_fxx_cur` (`currency`), KEY `idx_fxx_jvno` (`jvno`)) " +
            "ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
        };

        /// <summary>
        /// The invariant culture keeps the decimal point a '.', and the pattern writes up to ten
        /// places with no exponent, so 1/83.5 is written as 0.0119760479.
        /// </summary>
        private static string N(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);

        private static string Truncate(string s, int max) => s.Length > max ? s.Substring(0, max) : s;

        // ----------------------------------------------------- home currency

        /// <summary>The business's house currency by ISO code; INR when none is set.</summary>
        public static async Task<string> HomeCurrencyAsync(string cs = "")
        {
            // A missing row or ISO key gives an empty string, and that falls back to INR below.
            string b = await PelbeVanDb.MySQLStringAsync(
                "SELECT UPPER(TRIM(COALESCE(`moredetails`->>'$.ISO', ''))) FROM `pelbevan_pref` WHERE `mode` = 'Currency' LIMIT 1;", cs);
            return string.IsNullOrWhiteSpace(b) ? "INR" : b.Trim();
        }

        // -------------------------------------------------------------- rates

        /// <summary>
        /// Every rate held, newest first within a currency. Optionally just one currency; pass null
        /// for all of them.
        /// </summary>
        public static async Task<List<Rate>> RatesAsync(string? currency = null, string cs = "")
        {
            var list = new List<Rate>();
            string filter = string.IsNullOrWhiteSpace(currency)
                ? ""
                : " WHERE `currency` = '" + PelbeVanDb.MEs(currency.Trim().ToUpperInvariant()) + "'";

            // Every row is read, in currency order and newest first within each currency.
            // RateBook sorts them again by date.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                $"SELECT `currency`, DATE_FORMAT(`rate_date`, '%Y-%m-%d'), `rate`, `source` " +
                $"FROM `{RateTable}`{filter} ORDER BY `currency`, `rate_date` DESC;",
                q => new Rate(
                    q.GetString(0),
                    DateTime.ParseExact(q.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    q.GetDouble(2),
                    q.GetString(3)), cs))
            {
                list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Records a rate. The same day entered again replaces it rather than adding a second rate
        /// for the same date.
        /// </summary>
        public static async Task SetRateAsync(string currency, DateTime date, double rate,
            string source = "manual", string cs = "")
        {
            currency = (currency ?? "").Trim().ToUpperInvariant();
            if (currency.Length != 3)
                throw new ArgumentException("The currency is a three-letter code such as USD.");
            if (rate <= 0)
                throw new ArgumentException("The rate must be more than zero.");

            if (!await PelbeVanDb.MySQLWorkAsync(
                    $"INSERT INTO `{RateTable}` (`currency`, `rate_date`, `rate`, `source`) " +
                    $"VALUES ('{PelbeVanDb.MEs(currency)}', '{date:yyyy-MM-dd}', {N(rate)}, '{PelbeVanDb.MEs(source)}') " +
                    $"ON DUPLICATE KEY UPDATE `rate` = {N(rate)}, `source` = '{PelbeVanDb.MEs(source)}';",
                    cs: cs))
                throw new InvalidOperationException("Could not save the rate.");

            // Only this connection's cache is dropped, so the next quote on it sees the new rate.
            // Other connections keep their cache until their two minutes run out.
            InvalidateLookups(cs);
        }

        /// <summary>Removes one rate. Revaluations already made are not restated.</summary>
        public static async Task DeleteRateAsync(string currency, DateTime date, string cs = "")
        {
            await PelbeVanDb.MySQLWorkAsync(
                $"DELETE FROM `{RateTable}` WHERE `currency` = '{PelbeVanDb.MEs(currency)}' " +
                $"AND `rate_date` = '{date:yyyy-MM-dd}';", cs: cs);
            InvalidateLookups(cs);
        }

        /// <summary>Removes every rate of one currency and returns how many there were.</summary>
        public static async Task<int> DeleteCurrencyRatesAsync(string currency, string cs = "")
        {
            string c = PelbeVanDb.MEs((currency ?? "").Trim().ToUpperInvariant());
            string n = await PelbeVanDb.MySQLStringAsync(
                $"SELECT COUNT(*) FROM `{RateTable}` WHERE `currency` = '{c}';", cs);
            // The count is taken before the delete, and a count that cannot be read is reported as
            // 0.
            int count = int.TryParse(n, out int v) ? v : 0;

            await PelbeVanDb.MySQLWorkAsync(
                $"DELETE FROM `{RateTable}` WHERE `currency` = '{c}';", cs: cs);
            InvalidateLookups(cs);
            return count;
        }

        /// <summary>Drops the cached home currency, rates and party currencies for a connection.</summary>
        public static void InvalidateLookups(string cs = "")
        {
            _lookups.TryRemove(cs ?? "", out _);
        }

        // Home currency, rates and party currencies, held for two minutes per connection.
        private static async Task<Lookups> LookupsAsync(string cs)
        {
            // Changes made through this class drop the cache. Rates or party currencies changed
            // any other way show only after two minutes.
            if (_lookups.TryGetValue(cs ?? "", out var cached) && DateTime.Now - cached.Loaded < TimeSpan.FromMinutes(2d))
                return cached;

            var fresh = new Lookups { Loaded = DateTime.Now };
            fresh.Home = await HomeCurrencyAsync(cs);
            fresh.Book = await RateBook.LoadAsync(cs);
            foreach (var p in await PartiesAsync(cs))
                fresh.Parties[p.Id] = p.Currency;

            // Two callers that miss the cache together both load, and whichever stores last is
            // kept.
            _lookups[cs ?? ""] = fresh;
            return fresh;
        }

        /// <summary>
        /// The rate to price a document for a party at: the rate stamped on the document if there
        /// is one, else the latest rate on or before the date, else the earliest rate held. Null
        /// when the party is dealt with in the home currency.
        /// </summary>
        public static async Task<PartyQuote?> PartyQuoteAsync(string partyId, DateTime date,
            string? docRef = null, string cs = "")
        {
            if (string.IsNullOrWhiteSpace(partyId)) return null;

            Lookups l;
            try
            {
                l = await LookupsAsync(cs);
            }
            catch (Exception)
            {
                // If the lookups cannot be loaded, the party is treated as dealt with in the home
                // currency.
                return null;
            }

            // A party with no routing row, or one routed to the home currency, gets no quote.
            if (!l.Parties.TryGetValue(partyId.Trim(), out string? cur) ||
                cur.Equals(l.Home, StringComparison.OrdinalIgnoreCase))
                return null;

            double rate = 0d;
            DateTime? on = null;
            bool rateSet = false;

            if (!string.IsNullOrWhiteSpace(docRef))
            {
                // The stamp is read from the database on every call; only parties and rates come
                // from the cache.
                string stamped = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT `rate` FROM `{DocRateTable}` WHERE `party_id` = '{PelbeVanDb.MEs(partyId.Trim())}' " +
                    $"AND `doc_ref` = '{PelbeVanDb.MEs(docRef.Trim())}' LIMIT 1;", cs);
                if (double.TryParse(stamped, NumberStyles.Float, CultureInfo.InvariantCulture, out double f) && f > 0d)
                {
                    rate = f;
                    rateSet = true;
                    // A stamped rate carries the date asked for, not the date of a rate.
                    on = date.Date;
                }
            }

            if (!rateSet)
            {
                // With no rate on or before the date, the earliest rate is used and RateDate stays
                // null. With no rate at all, Rate stays 0 and Foreign gives null.
                var hit = l.Book.LatestOn(cur, date);
                if (hit != null)
                {
                    rate = hit.Value.Rate;
                    on = hit.Value.On;
                }
                else if (l.Book.On(cur, date) is double earliest)
                    rate = earliest;
            }

            var c = PreferredEntry(CurrencyCatalog(), cur);
            return new PartyQuote
            {
                PartyId = partyId.Trim(),
                Currency = cur,
                Symbol = c?.Symbol ?? "",
                Home = l.Home,
                Rate = rate,
                RateDate = on,
                RateSet = rateSet
            };
        }

        /// <summary>Fetches the day's rates for the currencies and records each one as a live rate.</summary>
        public static async Task<Dictionary<string, double>> SaveLiveRatesAsync(IEnumerable<string> currencies,
            DateTime date, string cs = "")
        {
            var found = await FetchRatesAsync(currencies, date, cs);
            // A rate already entered for that day is replaced, because SetRateAsync updates the
            // row with the same currency and date.
            foreach (var (currency, rate) in found)
                await SetRateAsync(currency, date, rate, "live", cs);
            return found;
        }

        /// <summary>
        /// Every foreign currency in use anywhere: rates held, parties, counter rates and the old
        /// multi-currency setting. The home currency is left out.
        /// </summary>
        public static async Task<List<string>> UsedCurrenciesAsync(string cs = "")
        {
            string home = await HomeCurrencyAsync(cs);
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            await foreach (var c in PelbeVanDb.MySQLStreamAsync(
                $"SELECT DISTINCT `currency` FROM `{RateTable}`;", q => q.GetString(0), cs))
                found.Add(c);

            foreach (var p in await PartiesAsync(cs))
                found.Add(p.Currency);

            foreach (var s in await CounterSettingsAsync(cs))
                found.Add(s.Currency);

            string json = await PelbeVanDb.MySQLStringAsync(
                "SELECT CAST(`moredetails` AS CHAR) FROM `pelbevan_pref` WHERE `mode` = 'Currency' LIMIT 1;", cs);
            // JSON that cannot be read is ignored; JObject.Parse throws a JsonReaderException,
            // which is a JsonException.
            try
            {
                if (!string.IsNullOrWhiteSpace(json) &&
                    JObject.Parse(json).SelectToken("MultiCurrency.CurrencyList") is JArray old)
                {
                    foreach (var entry in old)
                    {
                        string? iso = entry.SelectToken("Currency.ISO")?.ToString();
                        if (iso != null && iso.Length == 3) found.Add(iso);
                    }
                }
            }
            catch (JsonException)
            {
            }

            // Codes that are not three letters, and the home currency, are removed only after
            // every source has been added. The set ignores case, so USD and usd count once.
            found.RemoveWhere(c => c.Length != 3 || c.Equals(home, StringComparison.OrdinalIgnoreCase));
            return found.Select(c => c.ToUpperInvariant()).OrderBy(c => c).ToList();
        }

        // ---------------------------------------------------- per-party routing

        /// <summary>One party's currency, as the ledgers are posted to it.</summary>
        public sealed class Party
        {
            public string Id     { get; set; } = "";
            public string Kind   { get; set; } = "";
            public string Name   { get; set; } = "";
            public string Currency { get; set; } = "";
        }

        /// <summary>The rate a party's document is priced at.</summary>
        public sealed class PartyQuote
        {
            public string PartyId { get; init; } = "";
            public string Currency { get; init; } = "";
            public string Symbol { get; init; } = "";
            public string Home { get; init; } = "";
            /// <summary>Home currency per one unit of the party's currency; zero when none is to be had.</summary>
            public double Rate { get; init; }
            public DateTime? RateDate { get; init; }
            /// <summary>True when the rate was stamped on the document itself.</summary>
            public bool RateSet { get; init; }

            /// <summary>A home amount in the party's currency; null without a rate.</summary>
            public double? Foreign(double home) => Rate > 0d ? Math.Round(home / Rate, 2) : null;
        }

        /// <summary>One dated rate: home currency per one unit of the currency.</summary>
        public sealed record Rate(string Currency, DateTime Date, double Value, string Source);

        /// <summary>Rates by currency, in date order, for looking up the rate on a day.</summary>
        public sealed class RateBook
        {
            private readonly Dictionary<string, List<(DateTime On, double Rate)>> _by =
                new Dictionary<string, List<(DateTime On, double Rate)>>(StringComparer.OrdinalIgnoreCase);

            public RateBook(IEnumerable<Rate> rates)
            {
                // Rates are grouped ignoring case and sorted by ascending date, and both lookups
                // depend on that order.
                foreach (var g in rates.GroupBy(r => r.Currency, StringComparer.OrdinalIgnoreCase))
                    _by[g.Key] = g.OrderBy(r => r.Date).Select(r => (r.Date, r.Value)).ToList();
            }

            public static async Task<RateBook> LoadAsync(string cs = "") =>
                new RateBook(await RatesAsync(null, cs));

            /// <summary>
            /// The rate on a day: the latest on or before it, or the earliest held when the day is
            /// older than every rate. Null when the currency has no rate at all.
            /// </summary>
            public double? On(string currency, DateTime date)
            {
                // Lists are in ascending date order, so the loop stops at the first later rate.
                // With rates on 1 and 10 March, 5 March gets the 1 March rate and 12 March the 10
                // March rate. 28 February gets the 1 March rate as the earliest held.
                if (!_by.TryGetValue(currency, out var list) || list.Count == 0) return null;

                double? found = null;
                foreach (var (on, rate) in list)
                {
                    if (on > date.Date) break;
                    found = rate;
                }
                return found ?? list[0].Rate;
            }

            /// <summary>The latest rate on or before a day, with its date; null when there is none.</summary>
            public (DateTime On, double Rate)? LatestOn(string currency, DateTime date)
            {
                // In the same example, LatestOn gives null for 28 February rather than falling
                // back.
                if (!_by.TryGetValue(currency, out var list)) return null;

                (DateTime On, double Rate)? found = null;
                foreach (var entry in list)
                {
                    if (entry.On > date.Date) break;
                    found = entry;
                }
                return found;
            }
        }

        /// <summary>One posting to a party's account, as booked in the home currency.</summary>
        public sealed record Posting(DateTime Date, string Reference, string Details,
            double Debit, double Credit);

        public sealed class LedgerLine
        {
            public DateTime Date { get; set; }
            public string Reference { get; set; } = "";
            public string Details { get; set; } = "";
            public double Debit { get; set; }
            public double Credit { get; set; }
            public double Rate { get; set; }
            /// <summary>True when the rate was stamped on this very document; false when the day's rate was used.</summary>
            public bool RateSet { get; set; }
            public double ForeignDebit { get; set; }
            public double ForeignCredit { get; set; }
            /// <summary>Balance in the party's currency after this line; positive is a debit balance.</summary>
            public double ForeignBalance { get; set; }
            /// <summary>Balance in the home currency after this line.</summary>
            public double HomeBalance { get; set; }
            /// <summary>True for a revaluation journal, which exists only in the home currency.</summary>
            public bool Revaluation { get; set; }
        }

        public sealed class Ledger
        {
            public Party Party { get; set; } = new Party();
            public string Home { get; set; } = "";
            public List<LedgerLine> Lines { get; set; } = new List<LedgerLine>();
            /// <summary>
            /// Balances are taken from the last line, and are 0 for an empty ledger.
            /// </summary>
            public double ForeignBalance => Lines.Count == 0 ? 0 : Lines[^1].ForeignBalance;
            public double HomeBalance => Lines.Count == 0 ? 0 : Lines[^1].HomeBalance;
            /// <summary>Set when a line had no rate to hand, so it could not be converted.</summary>
            public List<string> Warnings { get; set; } = new List<string>();
        }

        private sealed class Lookups
        {
            public DateTime Loaded;
            public string Home = "";
            public Dictionary<string, string> Parties = new(StringComparer.OrdinalIgnoreCase);
            public RateBook Book = new RateBook(Array.Empty<Rate>());
        }

        private static readonly ConcurrentDictionary<string, Lookups> _lookups =
            new ConcurrentDictionary<string, Lookups>();

        // ---------------------------------------------------- currency catalogue

        // Every ISO 4217 currency, with its rounding basis.
        private static List<Currency>? _catalog;

        /// <summary>
        /// The full worldwide catalogue.
        /// </summary>
        public static IReadOnlyList<Currency> CurrencyCatalog() =>
            _catalog ??= new CurrencyList().LoadDefaultCurrencies().ToList();

        // --------------------------------------------------------- who is foreign

        /// <summary>
        /// Every account that is billed in a currency other than the home one. An account with no
        /// entry here is transacted in the home currency and no rate is ever looked up for it.
        /// </summary>
        public static async Task<List<Party>> PartiesAsync(string cs = "")
        {
            string home = await HomeCurrencyAsync(cs);
            var list = new List<Party>();

            // The kind is customer first, then supplier, else account. The second half skips
            // 'null' because ->> of a JSON null yields that text. ORDER BY 3 sorts the whole union
            // by name.
            await foreach (var p in PelbeVanDb.MySQLStreamAsync(
                "SELECT p.`party_id`, CASE WHEN c.`id` IS NOT NULL THEN 'customer' " +
                "WHEN s.`SupplierId` IS NOT NULL THEN 'supplier' ELSE 'account' END, " +
                "COALESCE(c.`Name`, s.`Supplier`, a.`AccountName`, p.`party_id`), p.`currency` " +
                $"FROM `{PartyTable}` p " +
                "LEFT JOIN `customer` c ON c.`id` = p.`party_id` " +
                "LEFT JOIN `supplier` s ON s.`SupplierId` = p.`party_id` " +
                "LEFT JOIN `accounts` a ON a.`id` = p.`party_id` " +

                // accounts that are already billed in a foreign currency but have no routing row yet
                "UNION ALL " +
                "SELECT a.`id`, 'account', a.`AccountName`, UPPER(a.`moredetails`->>'$.Currency') " +
                "FROM `accounts` a " +
                "WHERE COALESCE(a.`moredetails`->>'$.Currency', '') NOT IN ('', 'null', '" +
                PelbeVanDb.MEs(home) + "') AND a.`status` <> 'Disable' " +
                $"AND NOT EXISTS (SELECT 1 FROM `{PartyTable}` p WHERE p.`party_id` = a.`id`) " +
                "ORDER BY 3;",
                q => new Party
                {
                    Id       = q.GetString(0),
                    Kind     = q.GetString(1),
                    Name     = q.IsDBNull(2) ? "" : q.GetString(2),
                    Currency = q.IsDBNull(3) ? "" : q.GetString(3)
                }, cs))
            {
                // Routing rows set to the home currency are dropped here, so setting a party back
                // to home ends its foreign treatment. This check also catches codes that differ
                // from home only in case.
                if (p.Currency.Length == 3 && !p.Currency.Equals(home, StringComparison.OrdinalIgnoreCase))
                    list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Records in which currency a party is billed. A blank currency means the home currency.
        /// </summary>
        public static async Task SetPartyAsync(string partyId, string kind, string currency, string cs = "")
        {
            currency = (currency ?? "").Trim().ToUpperInvariant();
            string id = PelbeVanDb.MEs(partyId);
            // A blank currency stores a row in the home currency rather than deleting the row.
            // Accounts with a routing row are left out of the second half of PartiesAsync, so this
            // row also overrides a currency set on the account itself.
            if (currency == "") currency = await HomeCurrencyAsync(cs);
            if (currency.Length != 3)
                throw new ArgumentException("The currency is a three-letter code such as USD.");

            string cur = PelbeVanDb.MEs(currency);
            await PelbeVanDb.MySQLWorkAsync(
                $"INSERT INTO `{PartyTable}` (`party_id`, `kind`, `currency`) " +
                $"VALUES ('{id}', '{PelbeVanDb.MEs(kind)}', '{cur}') " +
                $"ON DUPLICATE KEY UPDATE `currency` = '{cur}', `kind` = '{PelbeVanDb.MEs(kind)}';", cs: cs);
            InvalidateLookups(cs);
        }

        /// <summary>
        /// Stamps a document with the rate it was made at, so that later rates do not restate what
        /// the bill was worth. A rate of zero or less removes the stamp, which is how a document is
        /// re-priced at the day's rate.
        /// </summary>
        public static async Task SetDocRateAsync(string partyId, string docRef, double rate, string cs = "")
        {
            string pid = PelbeVanDb.MEs(partyId);
            string doc = PelbeVanDb.MEs(docRef);
            if (rate <= 0d)
                await PelbeVanDb.MySQLWorkAsync(
                    $"DELETE FROM `{DocRateTable}` WHERE `party_id` = '{pid}' AND `doc_ref` = '{doc}';", cs: cs);
            else
                await PelbeVanDb.MySQLWorkAsync(
                    $"INSERT INTO `{DocRateTable}` (`party_id`, `doc_ref`, `rate`) " +
                    $"VALUES ('{pid}', '{doc}', {N(rate)}) ON DUPLICATE KEY UPDATE `rate` = {N(rate)};", cs: cs);
        }

        // Documents stamped with their own rate.
        private static async Task<Dictionary<string, double>> DocRatesAsync(string partyId, string cs)
        {
            var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            await foreach (var (doc, rate) in PelbeVanDb.MySQLStreamAsync(
                $"SELECT `doc_ref`, `rate` FROM `{DocRateTable}` WHERE `party_id` = '{PelbeVanDb.MEs(partyId)}';",
                q => (q.GetString(0), q.GetDouble(1)), cs))
                map[doc] = rate;
            return map;
        }

        private static async Task<HashSet<string>> RevalRefsAsync(string partyId, string cs)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await foreach (var jv in PelbeVanDb.MySQLStreamAsync(
                $"SELECT DISTINCT `jvno` FROM `{RevalTable}` WHERE `party_id` = '{PelbeVanDb.MEs(partyId)}';",
                q => q.GetString(0), cs))
                seen.Add(jv);
            return seen;
        }

        /// <summary>
        /// One party's running position, both ways: in their currency, converted at the rate on each
        /// document's own date (or the rate stamped on it), and in the home currency.
        /// </summary>
        public static async Task<Ledger> BuildLedgerAsync(Party party, IEnumerable<Posting> postings,
            RateBook rates, string cs = "")
        {
            var docRates = await DocRatesAsync(party.Id, cs);
            var reval = await RevalRefsAsync(party.Id, cs);

            var l = new Ledger { Party = party, Home = await HomeCurrencyAsync(cs) };
            double foreign = 0, home = 0;
            bool unrated = false;

            // OrderBy is stable, so postings on the same date keep the order the caller gave.
            foreach (var p in postings.OrderBy(p => p.Date))
            {
                var line = new LedgerLine
                {
                    Date = p.Date, Reference = p.Reference, Details = p.Details,
                    Debit = Math.Round(p.Debit, 2), Credit = Math.Round(p.Credit, 2)
                };

                // The home balance accumulates unrounded amounts and is rounded only when stored
                // on each line.
                double netHome = p.Debit - p.Credit;
                home += netHome;

                // A posting counts as a revaluation when its Reference equals a journal number
                // recorded for this party. It moves only the home balance. That brings the home
                // balance to foreign balance × revaluation rate, so the next revaluation posts
                // only the change since.
                if (reval.Contains(p.Reference))
                    line.Revaluation = true;
                else
                {
                    // A stamped rate wins over the day's rate. For postings dated before every
                    // rate, RateBook.On falls back to the earliest rate held.
                    double? rate = docRates.TryGetValue(p.Reference, out double stamped)
                        ? stamped
                        : rates.On(party.Currency, p.Date);

                    line.RateSet = docRates.ContainsKey(p.Reference);
                    double r = rate is double v && v > 0d ? v : 0d;
                    // A line with no rate still moves the home balance but adds nothing in foreign
                    // money, and the ledger then carries a warning.
                    if (r <= 0d) unrated = true;

                    line.Rate = r;
                    // Each line is rounded before it is added, so the foreign balance is the sum
                    // of the shown line amounts: 8350.00 at 83.5 is 100.00.
                    line.ForeignDebit = r > 0d ? Math.Round(p.Debit / r, 2) : 0d;
                    line.ForeignCredit = r > 0d ? Math.Round(p.Credit / r, 2) : 0d;
                    foreign += line.ForeignDebit - line.ForeignCredit;
                }

                line.ForeignBalance = Math.Round(foreign, 2);
                line.HomeBalance = Math.Round(home, 2);
                l.Lines.Add(line);
            }

            if (unrated)
                l.Warnings.Add($"No {party.Currency} rate is entered yet, so some lines could not be " +
                               "converted. Add rates under Exchange rates.");
            return l;
        }

        // ----------------------------------------------------- revaluation

        /// <summary>One party's balances restated at a revaluation rate.</summary>
        public sealed class RevalRow
        {
            public Party Party { get; set; } = new Party();
            public double ForeignBalance { get; set; }
            public double HomeBalance { get; set; }
            public double Rate { get; set; }
            /// <summary>The foreign balance at the revaluation rate.</summary>
            public double Revalued => Math.Round(ForeignBalance * Rate, 2);
            /// <summary>Positive when the balance is worth more than the books say.</summary>
            public double Difference => Math.Round(Revalued - HomeBalance, 2);
            /// <summary>Set when the party was already revalued on or after the date.</summary>
            public bool Blocked { get; set; }
            /// <summary>
            /// A row posts only with a rate, no block, and a difference of at least one cent.
            /// </summary>
            public bool ToPost => !Blocked && Rate > 0d && Math.Abs(Difference) >= 0.01;
            public string Note { get; set; } = "";
        }

        /// <summary>One revaluation made: its journal, date, how many parties and the net difference.</summary>
        public sealed record RevalRun(string Jvno, DateTime On, int Parties, double Net);

        /// <summary>
        /// Each party's latest revaluation, if any.
        /// </summary>
        private static async Task<Dictionary<string, (DateTime On, string Jv)>> LatestRevaluationsAsync(string cs)
        {
            var map = new Dictionary<string, (DateTime On, string Jv)>(StringComparer.OrdinalIgnoreCase);
            // For each party, this keeps the row that no other row beats on date, with a same-day
            // tie going to the higher id, so there is one entry per party.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                $"SELECT r.`party_id`, DATE_FORMAT(r.`on_date`, '%Y-%m-%d'), r.`jvno` " +
                $"FROM `{RevalTable}` r WHERE NOT EXISTS (SELECT 1 FROM `{RevalTable}` x " +
                $"WHERE x.`party_id` = r.`party_id` AND (x.`on_date` > r.`on_date` OR " +
                $"(x.`on_date` = r.`on_date` AND x.`id` > r.`id`)));",
                q => (q.GetString(0),
                    DateTime.ParseExact(q.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    q.GetString(2)), cs))
            {
                map[r.Item1] = (r.Item2, r.Item3);
            }
            return map;
        }

        /// <summary>
        /// Restates every account held in another currency at the rate of <paramref name="asOn"/> and
        /// works out the gain or loss <em>without posting anything</em>, so every difference — and a
        /// rate that has not been entered — can be seen before a journal is raised.
        /// </summary>
        public static async Task<List<RevalRow>> PreviewRevaluationAsync(DateTime asOn,
            Func<Party, Task<List<Posting>>> postingsOf, string cs = "")
        {
            var rates = await RateBook.LoadAsync(cs);
            var latest = await LatestRevaluationsAsync(cs);

            var rows = new List<RevalRow>();
            foreach (var party in await PartiesAsync(cs))
            {
                var ledger = await BuildLedgerAsync(party,
                    (await postingsOf(party)).Where(p => p.Date.Date <= asOn.Date), rates, cs);

                // This is the latest rate on or before asOn, or the earliest held when asOn
                // predates every rate. Only a currency with no rate at all gets none.
                double? rate = rates.On(party.Currency, asOn);
                // A party revalued on or after asOn is blocked. Its books already hold that
                // restatement, and revaluing at an earlier date would restate on top of it.
                bool blocked = latest.TryGetValue(party.Id, out var prior) && prior.On.Date >= asOn.Date;

                // The note shows the block first, then a missing rate, then the ledger's first
                // warning.
                rows.Add(new RevalRow
                {
                    Party = party,
                    ForeignBalance = ledger.ForeignBalance,
                    HomeBalance = ledger.HomeBalance,
                    Rate = rate ?? 0d,
                    Blocked = blocked,
                    Note = blocked
                        ? $"Already revalued as on {prior.On:dd-MM-yyyy} (journal {prior.Jv}). " +
                          "Undo that one to revalue on or before it."
                        : (rate != null ? ledger.Warnings.FirstOrDefault() ?? ""
                                        : $"No {party.Currency} rate entered")
                });
            }
            return rows;
        }

        /// <summary>
        /// Posts the revaluation preview: one journal against Exchange Gain or Loss, and one
        /// remembered row per account so the run can be undone. The prior revaluations are read
        /// again first, so an account already revalued on or after the date is not posted twice.
        /// </summary>
        public static async Task<string> PostRevaluationAsync(DateTime asOn, List<RevalRow> rows,
            IPelbeVanNumberSource numbers, string cs = "")
        {
            // Revaluations are read again rather than trusting the preview's Blocked flags, so a
            // run posted since the preview blocks the same parties here. The flags are set on the
            // caller's own rows.
            var latest = await LatestRevaluationsAsync(cs);

            foreach (var r in rows)
                if (latest.TryGetValue(r.Party.Id, out var prior) && prior.On.Date >= asOn.Date)
                    r.Blocked = true;

            var post = rows.Where(r => r.ToPost).ToList();
            // When nothing can be posted, an error is raised only if some row would have posted
            // but for an earlier revaluation. Otherwise the empty journal number means there was
            // nothing to do.
            if (post.Count == 0)
            {
                if (rows.Any(r => r.Blocked && r.Rate > 0d && Math.Abs(r.Difference) >= 0.01))
                    throw new InvalidOperationException(
                        $"Already revalued as on {asOn:dd-MM-yyyy} or later. Undo that revaluation " +
                        $"first to revalue again.");
                return "";
            }

            string gl = await PelbeVanBooks.EnsureLedgerAsync(GainLossLedger, 15, 167, numbers, cs);

            var lines = new List<JournalLine>();
            // Each party is debited a gain and credited a loss, and the gain or loss ledger takes
            // the opposite of the net. Differences of +120.00 and −45.00 give party lines of Dr
            // 120.00 and Cr 45.00 and a ledger credit of 75.00, which balances.
            foreach (var r in post)
                lines.Add(new JournalLine(r.Party.Id, r.Party.Name,
                    Math.Max(r.Difference, 0), Math.Max(-r.Difference, 0),
                    $"{r.Party.Currency} {r.ForeignBalance:0.00} @ {r.Rate:0.####}"));

            // Each difference is already rounded to cents, so this net matches the sum of the
            // party lines.
            double net = Math.Round(post.Sum(r => r.Difference), 2);
            lines.Add(new JournalLine(gl, GainLossLedger,
                Math.Max(-net, 0), Math.Max(net, 0), "Forex revaluation"));

            // A journal number is drawn only once there is something to post.
            string jvno = await numbers.NextJournalNoAsync();
            if (!await PelbeVanBooks.PostJournalAsync(jvno, asOn,
                    $"Foreign currency revaluation on {asOn:dd-MM-yyyy}", lines, "Forex revaluation", cs))
                throw new InvalidOperationException(
                    "The revaluation journal could not be saved. If the books are locked for that " +
                    "date, choose a later date.");

            if (!await PelbeVanDb.MySQLWorkAsync(
                    $"INSERT INTO `{RevalTable}` (`jvno`, `on_date`, `party_id`, `currency`, " +
                    "`foreign_balance`, `home_balance`, `rate`, `difference`) VALUES " +
                    string.Join(", ", post.Select(r =>
                        $"('{PelbeVanDb.MEs(jvno)}', '{asOn:yyyy-MM-dd}', '{PelbeVanDb.MEs(r.Party.Id)}', " +
                        $"'{r.Party.Currency}', {N(r.ForeignBalance)}, {N(r.HomeBalance)}, {N(r.Rate)}, {N(r.Difference)})")) + ";",
                    cs: cs))
            {
                // a run that cannot be recorded could not be undone, so its journal comes out again
                await PelbeVanBooks.DeleteJournalAsync(jvno, cs);
                throw new InvalidOperationException("The revaluation could not be recorded; its journal was removed again.");
            }
            return jvno;
        }

        /// <summary>
        /// The revaluations made, newest first.
        /// </summary>
        public static async Task<List<RevalRun>> RevaluationsAsync(string cs = "")
        {
            var list = new List<RevalRun>();
            // This gives one row per journal, with its date, the number of parties and the summed
            // difference, for the newest 200 journals only.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                $"SELECT `jvno`, DATE_FORMAT(MAX(`on_date`), '%Y-%m-%d'), COUNT(*), SUM(`difference`) " +
                $"FROM `{RevalTable}` GROUP BY `jvno` ORDER BY MAX(`on_date`) DESC, MAX(`id`) DESC LIMIT 200;",
                q => new RevalRun(
                    q.GetString(0),
                    DateTime.ParseExact(q.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    q.GetInt32(2),
                    Math.Round(Convert.ToDouble(q.GetValue(3), CultureInfo.InvariantCulture), 2)), cs))
                list.Add(r);
            return list;
        }

        /// <summary>
        /// Removes a revaluation's journal and its record.
        /// </summary>
        public static async Task UndoRevaluationAsync(string jvno, string cs = "")
        {
            string n = await PelbeVanDb.MySQLStringAsync(
                $"SELECT COUNT(*) FROM `{RevalTable}` WHERE `jvno` = '{PelbeVanDb.MEs(jvno)}';", cs);

            // An empty count, meaning the query gave nothing, is treated as no such revaluation.
            if (n == "0" || n == "")
                throw new InvalidOperationException("There is no revaluation with that voucher number.");

            // The journal is removed before the record. If removal fails both stay, so the run can
            // still be undone later.
            if (!await PelbeVanBooks.DeleteJournalAsync(jvno, cs))
                throw new InvalidOperationException(
                    "The journal could not be removed. If the books are locked for that date, " +
                    "unlock them first.");

            await PelbeVanDb.MySQLWorkAsync(
                $"DELETE FROM `{RevalTable}` WHERE `jvno` = '{PelbeVanDb.MEs(jvno)}';", cs: cs);
        }

        // ------------------------------------------------- counter currencies

        /// <summary>
        /// How a counter rate is tied to the market rate: Percent takes a percentage off it, Amount
        /// takes a fixed amount off it, and Fixed takes no market rate at all.
        /// </summary>
        public static class CounterMode
        {
            public const string Amount  = "amount";
            public const string Percent = "percent";
            public const string Fixed   = "fixed";

            /// <summary>
            /// Anything not recognised, blank included, reads as Amount, both when stored and when
            /// read back.
            /// </summary>
            public static string Normalise(string? mode) => (mode ?? "").Trim().ToLowerInvariant() switch
            {
                Percent => Percent, Fixed => Fixed, _ => Amount
            };
        }

        /// <summary>
        /// One currency's counter rate, as it is entered and stored.
        /// </summary>
        public sealed class CounterSetting
        {
            public string Currency { get; set; } = "";
            public bool Accept { get; set; } = true;
            public string Mode { get; set; } = CounterMode.Amount;
            public double Margin { get; set; }

            /// <summary>
            /// The counter rate this setting produces on a day the market stood at
            /// <paramref name="market"/>. Null when there is nothing to work from.
            /// </summary>
            public double? CounterRate(double? market)
            {
                // Fixed takes Margin as the rate itself. Percent takes a share off the market:
                // 83.50 at 2 gives 81.83. Amount takes a sum off it: 83.50 less 0.50 gives 83.00.
                // Percent and Amount need a market rate and give null without one.
                double? r = Mode switch
                {
                    CounterMode.Fixed => Margin,
                    CounterMode.Percent when market is double m => m * (1d - Margin / 100d),
                    CounterMode.Percent => null,
                    _ when market is double m => m - Margin,
                    _ => null
                };
                // A result at or below zero is not a usable rate, so none is given; anything else
                // is rounded to six places.
                if (r == null || r <= 0d) return null;

                return Math.Round(r.Value, 6);
            }
        }

        /// <summary>
        /// One currency with its market and counter rate worked out.
        /// </summary>
        public sealed class CounterQuote
        {
            public string Currency => Setting.Currency;
            public string Name { get; set; } = "";
            public string Symbol { get; set; } = "";
            public double? Market { get; set; }
            public DateTime? MarketDate { get; set; }
            public double? Counter => Setting.CounterRate(Market);
            public CounterSetting Setting { get; set; } = new CounterSetting();

            /// <summary>
            /// How much less than the market one unit of the currency is taken at.
            /// </summary>
            public double? MarginPerUnit
            {
                // 83.50 − 81.83 = 1.67. The value is negative when the counter rate is above the
                // market.
                get => Market is double m && Counter is double c ? Math.Round(m - c, 6) : null;
            }
        }

        /// <summary>Every counter currency as stored, by currency.</summary>
        public static async Task<List<CounterSetting>> CounterSettingsAsync(string cs = "")
        {
            var list = new List<CounterSetting>();
            await foreach (var s in PelbeVanDb.MySQLStreamAsync(
                $"SELECT `currency`, `accept`, `mode`, `margin` FROM `{CounterTable}` ORDER BY `currency`;",
                q => new CounterSetting
                {
                    Currency = q.GetString(0),
                    Accept = Convert.ToInt32(q.GetValue(1)) != 0,
                    Mode = CounterMode.Normalise(q.GetString(2)),
                    Margin = q.GetDouble(3)
                }, cs))
                list.Add(s);
            return list;
        }

        /// <summary>
        /// Every counter currency, with its market rate as on <paramref name="on"/>.
        /// </summary>
        public static async Task<List<CounterQuote>> CounterQuotesAsync(DateTime on, string cs = "")
        {
            var book = await RateBook.LoadAsync(cs);
            var cat = CurrencyCatalog();
            var list = await CounterSettingsAsync(cs);
            return list.Select(s =>
            {
                // LatestOn rather than On: a currency whose only rates fall after the day shows no
                // market rate, not the earliest one.
                var hit = book.LatestOn(s.Currency, on);
                var c = PreferredEntry(cat, s.Currency);
                return new CounterQuote
                {
                    Setting = s,
                    Name = c?.CurrencyName ?? s.Currency,
                    Symbol = c?.Symbol ?? "",
                    Market = hit?.Rate,
                    MarketDate = hit?.On,
                };
            }).ToList();
        }

        /// <summary>
        /// The catalogue entry to name a currency by: entries without a bracketed name first, then
        /// those whose name starts with the first word of their territory.
        /// </summary>
        public static Currency? PreferredEntry(IReadOnlyList<Currency> cat, string iso)
        {
            // An entry with no territory splits to an empty first word. Every name starts with
            // that, so the entry ranks with the matches.
            return cat.Where(x => string.Equals(x.ISO, iso, StringComparison.OrdinalIgnoreCase))
                      .OrderBy(x => (x.CurrencyName ?? "").Contains('[') ? 1 : 0)
                      .ThenBy(x => (x.CurrencyName ?? "").StartsWith((x.StateOrTerritory ?? "").Split(' ', ',')[0], StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                      .FirstOrDefault();
        }

        /// <summary>
        /// Carries an old multi-currency setting across to the counter table, once, while the table
        /// is still empty, and then removes the old setting from the preferences.
        /// </summary>
        public static async Task MigrateOldListAsync(MultipleCurrencyMd? old, string cs = "")
        {
            if (old?.CurrencyList == null || old.CurrencyList.Count == 0) return;

            // Only while the table holds nothing: after that the table is the counter rate.
            string n = await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM `{CounterTable}`;", cs);
            // A count that could not be read is not "0", so nothing is imported then.
            if (n == "0") await ImportOldListAsync(old, cs);

            // The old setting is removed whether or not it was imported, so a later call finds
            // nothing to carry.
            await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `pelbevan_pref` SET `moredetails` = JSON_REMOVE(`moredetails`, '$.MultiCurrency') " +
                "WHERE `mode` = 'Currency' AND JSON_VALID(`moredetails`) " +
                "AND JSON_CONTAINS_PATH(`moredetails`, 'one', '$.MultiCurrency');", cs: cs);
        }

        private static async Task ImportOldListAsync(MultipleCurrencyMd old, string cs)
        {
            string home = await HomeCurrencyAsync(cs);
            double buying = old.BuyingPercent;
            // This margin makes market × (1 − marginPct/100) equal market / (1 + buying/100). A
            // buying value of 5 gives 4.7619, and the counter rate is the market divided by 1.05.
            // A buying value of −100 would divide by zero, so it gives 0.
            double marginPct = Math.Abs(100 + buying) < 1e-9
                ? 0d : Math.Round(100d * buying / (100d + buying), 4);

            // The book is loaded once before the loop. book.On finds any rate at all, falling back
            // to the earliest, so a rate is seeded only for a currency with none held. The old
            // value is foreign per home, so 0.0125 seeds 80.
            var book = await RateBook.LoadAsync(cs);
            foreach (var v in old.CurrencyList)
            {
                string iso = (v.Currency?.ISO ?? "").Trim().ToUpperInvariant();
                // Blank or malformed codes and the home currency are skipped, which
                // SetCounterAsync would refuse anyway.
                if (iso.Length != 3 || iso == home) continue;

                await SetCounterAsync(new CounterSetting
                {
                    Currency = iso,
                    Accept = old.IsActive,
                    Mode = marginPct == 0 ? CounterMode.Amount : CounterMode.Percent,
                    Margin = marginPct
                }, cs);

                // Seed today's rate from the old conversion value when none is entered.
                if (book.On(iso, DateTime.Today) == null && v.ConvValue > 0)
                    await SetRateAsync(iso, DateTime.Today, Math.Round(1d / v.ConvValue, 6), "migrated", cs);
            }
        }

        /// <summary>
        /// Repopulates the billing's multi-currency setting from the counter table, so the places
        /// that still read it see the counter as it is now.
        /// </summary>
        public static async Task ApplyToBillingAsync(MultipleCurrencyMd? target, string cs = "")
        {
            // Migration runs first because the list below is cleared and refilled, and migration
            // reads the old list from this same object.
            await MigrateOldListAsync(target, cs);
            var quotes = (await CounterQuotesAsync(DateTime.Today, cs)).Where(q => q.Setting.Accept).ToList();

            var cat = CurrencyCatalog();
            // Billing holds foreign per unit of home, so rates are inverted. A market of 80 gives
            // 0.0125, and a counter of 78.40 gives about 0.012755, so the buying side yields more
            // foreign money per unit of home.
            var rows = quotes.Select(q =>
            {
                var c = PreferredEntry(cat, q.Currency);
                // A code missing from the catalogue gets a bare entry named by its code, with
                // NumberToBasic of 100.
                var cur = c ?? new Currency { ISO = q.Currency, CurrencyName = q.Currency, NumberToBasic = 100 };

                // Inverted: the billing setting holds foreign per unit of home.
                return new CurrencyValuesMd
                {
                    Currency = cur,
                    ConvValue = q.Market is double m && m > 0 ? 1d / m : 0d,
                    SellingRate = q.Market is double m2 && m2 > 0 ? 1d / m2 : 0d,
                    BuyingRate = q.Counter is double c2 && c2 > 0 ? 1d / c2 : 0d
                };
            }).ToList();

            // Only accepted currencies are written. The list is refilled rather than merged, so a
            // currency no longer accepted drops out.
            target!.CurrencyList.Clear();
            foreach (var r in rows) target.CurrencyList.Add(r);
            // A profile with no counter rates uses none.
            target.IsActive = rows.Count > 0;
            target.RatesChanged();
        }

        /// <summary>Counter-rate currencies whose rate is not today's.</summary>
        public static async Task<List<string>> StaleCounterCurrenciesAsync(string cs = "")
        {
            var book = await RateBook.LoadAsync(cs);
            // A currency with no rate on or before today also counts as stale, since null never
            // equals today's date.
            return (await CounterSettingsAsync(cs))
                // Fixed takes no market rate, so there is nothing to refresh for it.
                .Where(s => s.Accept && s.Mode != CounterMode.Fixed &&
                            book.LatestOn(s.Currency, DateTime.Today)?.On.Date != DateTime.Today.Date)
                .Select(s => s.Currency).ToList();
        }

        /// <summary>
        /// Fetches today's rate for every counter currency whose rate is not today's and updates
        /// <paramref name="target"/> with it.
        ///
        /// Best effort: any failure leaves <paramref name="target"/> as it was.
        /// </summary>
        public static async Task RefreshCounterRatesAsync(MultipleCurrencyMd? target, string cs = "")
        {
            try
            {
                var stale = await StaleCounterCurrenciesAsync(cs);
                if (stale.Count == 0) return;

                // If nothing could be fetched, the target is left as it was. Live rates replace
                // any rate already entered for today.
                if ((await SaveLiveRatesAsync(stale, DateTime.Today, cs)).Count == 0) return;

                var quotes = (await CounterQuotesAsync(DateTime.Today, cs))
                    .ToDictionary(q => q.Currency, StringComparer.OrdinalIgnoreCase);

                // Updated in place rather than rebuilding the list, so references held to its rows stay valid.
                foreach (var row in target!.CurrencyList)
                {
                    // Only rows already in the list are updated; a stale currency missing from it
                    // is not added.
                    var iso = row.Currency?.ISO;
                    if (iso == null || !quotes.TryGetValue(iso, out var q)) continue;

                    // The rows are filled the same way ApplyToBillingAsync fills them: ConvValue
                    // and SellingRate take the inverted market rate, and BuyingRate the inverted
                    // counter rate.
                    if (q.Market is double mkt && mkt > 0) { row.ConvValue = 1d / mkt; row.SellingRate = 1d / mkt; }
                    if (q.Counter is double ctr && ctr > 0) row.BuyingRate = 1d / ctr;
                }
                target.RatesChanged();
            }
            catch (Exception)
            {
            }
        }

        // ------------------------------------------------------ cash in hand

        // What foreign cash is worth. A cash receipt taken in another currency carries ConvertTo,
        // ConvertRate, ConvertMarket and ConvertRound in its moredetails, from which the foreign
        // amount is rebuilt as round(Amount × ConvertRate, ConvertRound). A receipt without
        // ConvertTo does not appear here.

        /// <summary>
        /// One foreign receipt.
        /// </summary>
        public sealed class CashReceipt
        {
            public DateTime Date { get; set; }
            public string Reference { get; set; } = "";
            public string Currency { get; set; } = "";
            /// <summary>Foreign money — receipts positive, refunds negative.</summary>
            public double Foreign { get; set; }
            /// <summary>What was booked in the home currency.</summary>
            public double Booked { get; set; }
            /// <summary>The rate it was taken at, home currency per one foreign unit.</summary>
            public double Rate { get; set; }
            /// <summary>The market rate on the day, home currency per one foreign unit.</summary>
            public double Market { get; set; }
            /// <summary>What the counter rate was worth against the market — zero when there was no market rate.</summary>
            public double Margin { get; set; }
        }

        /// <summary>
        /// What one currency's cash comes to.
        /// </summary>
        public sealed class CashHolding
        {
            public string Currency { get; set; } = "";
            public string Name { get; set; } = "";
            public string Symbol { get; set; } = "";
            public double Collected { get; set; }
            public double PaidOut { get; set; }
            public double Exchanged { get; set; }
            /// <summary>
            /// Exchanges take foreign money out just as payments do: 100.00 collected and 40.00
            /// exchanged leaves 60.00.
            /// </summary>
            public double OnHand => Math.Round(Collected - PaidOut - Exchanged, 2);
            /// <summary>
            /// Receipts' booked amounts less the booked value of exchanges: 8000.00 − 3200.00 =
            /// 4800.00. Against OnHand 60.00 at a market of 84, Worth is 5040.00 and Unrealised
            /// 240.00.
            /// </summary>
            public double BookedOnHand { get; set; }
            /// <summary>Home per foreign, as at the date asked; null when no rate is to be had.</summary>
            public double? Market { get; set; }
            public DateTime? MarketDate { get; set; }
            /// <summary>What <see cref="OnHand"/> is worth at the market rate.</summary>
            public double? Worth => Market is double m ? Math.Round(OnHand * m, 2) : (double?)null;
            /// <summary>Unrealised gain or loss: Worth at market minus BookedOnHand.</summary>
            public double? Unrealised => Worth is double w ? Math.Round(w - BookedOnHand, 2) : (double?)null;
            /// <summary>The counter margin taken on the receipts.</summary>
            public double CounterMargin { get; set; }
            /// <summary>The gain made on cash already exchanged.</summary>
            public double Realised { get; set; }
        }

        /// <summary>
        /// One exchange of cash, already recorded. The gain is Received − Booked.
        /// </summary>
        public sealed class CashExchange
        {
            public int Id { get; set; }
            public DateTime Date { get; set; }
            public string Currency { get; set; } = "";
            public double Foreign { get; set; }
            public double Booked { get; set; }
            public double Received { get; set; }
            /// <summary>Positive when more came back than the cash was worth on our books.</summary>
            public double Gain => Math.Round(Received - Booked, 2);
            public string ToAccountId { get; set; } = "";
            public string ToAccount { get; set; } = "";
            public string Jvno { get; set; } = "";
            public string Note { get; set; } = "";
        }

        /// <summary>
        /// Every foreign cash receipt on or before <paramref name="upto"/>. Refunds are included as
        /// rows of their own — they take cash back out.
        /// </summary>
        public static async Task<List<CashReceipt>> CashReceiptsAsync(DateTime upto, string cs = "")
        {
            string home = PelbeVanDb.MEs(await HomeCurrencyAsync(cs));
            var book = await RateBook.LoadAsync(cs);
            // Only cash rows meet every filter here: they touch ledger "0" on either side, carry a
            // three-letter ConvertTo other than the home code, and have a ConvertRate above zero.
            // That last filter keeps the later 1/ConvertRate from dividing by zero. A missing
            // ConvertMarket reads as 0 and a missing ConvertRound as 2.
            string sql =
                "SELECT UPPER(t.`moredetails`->>'$.ConvertTo'), DATE_FORMAT(t.`date`, '%Y-%m-%d'), " +
                "IFNULL(t.`Reference`, ''), t.`Amount`, (t.`moredetails`->>'$.ConvertRate') + 0, " +
                "COALESCE(NULLIF(t.`moredetails`->>'$.ConvertMarket', ''), '0') + 0, " +
                "COALESCE(NULLIF(t.`moredetails`->>'$.ConvertRound', ''), '2') + 0, " +
                "t.`AccountCr` = '0' " +
                "FROM `acctransaction` t " +
                "WHERE t.`ccc` = 'Cash' AND (t.`AccountCr` = '0' OR t.`AccountDr` = '0') " +
                "AND JSON_VALID(t.`moredetails`) " +
                "AND CHAR_LENGTH(COALESCE(t.`moredetails`->>'$.ConvertTo', '')) = 3 " +
                "AND UPPER(t.`moredetails`->>'$.ConvertTo') <> '" + home + "' " +
                "AND COALESCE(NULLIF(t.`moredetails`->>'$.ConvertRate', ''), '0') + 0 > 0 " +
                $"AND t.`date` <= '{upto:yyyy-MM-dd}' ORDER BY t.`date`;";

            var list = new List<CashReceipt>();
            await foreach (var t in PelbeVanDb.MySQLStreamAsync(sql, q => (
                Cur: q.GetString(0), Date: DateTime.ParseExact(q.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                Ref: q.GetString(2), Amount: Convert.ToDouble(q.GetValue(3), CultureInfo.InvariantCulture),
                Rate: Convert.ToDouble(q.GetValue(4), CultureInfo.InvariantCulture),
                Market: Convert.ToDouble(q.GetValue(5), CultureInfo.InvariantCulture),
                Round: Convert.ToInt32(q.GetValue(6), CultureInfo.InvariantCulture), In: Convert.ToInt32(q.GetValue(7)) != 0), cs))
            {
                // Rows where cash (ledger "0") is the credit account count positive and all others
                // negative. Both the foreign amount and the booked amount carry this sign.
                int sign = t.In ? 1 : -1;
                // The foreign amount is rebuilt from the home amount. Amount 8000.00 with
                // ConvertRate 0.0125 and ConvertRound 2 gives 100.00. The places are clamped to
                // 0–4 because Math.Round throws on a negative count, so one bad stored value
                // cannot fail the whole list.
                double f = Math.Round(t.Amount * t.Rate, Math.Clamp(t.Round, 0, 4));

                // The market rate stored on the receipt (foreign per home), else the rate book's.
                double market = t.Market > 0 ? 1 / t.Market : book.On(t.Cur, t.Date) ?? 0;
                // A stored ConvertMarket is foreign per home and was inverted above, so 0.012
                // became 83.3333. Without one, the rate book's rate on the day is used, or 0 when
                // there is none. Rate is home per foreign as actually taken: 8000.00 / 100.00 =
                // 80. When the rounded foreign amount is 0, 1/ConvertRate stands in. Margin is the
                // cash's worth at market less what was booked: 100.00 × 83.3333 − 8000.00 =
                // 333.33, signed like the amount, and 0 without a market rate.
                list.Add(new CashReceipt
                {
                    Date = t.Date, Reference = t.Ref, Currency = t.Cur,
                    Foreign = sign * f, Booked = Math.Round(sign * t.Amount, 2),
                    Rate = Math.Round(f != 0 ? t.Amount / f : 1 / t.Rate, 4),
                    Market = Math.Round(market, 4),

                    // What the counter rate is worth on this piece of cash.
                    Margin = market > 0 ? Math.Round(sign * (f * market - t.Amount), 2) : 0
                });
            }
            return list;
        }

        /// <summary>
        /// Every exchange recorded so far, newest first.
        /// </summary>
        public static async Task<List<CashExchange>> CashExchangesAsync(string cs = "")
        {
            var list = new List<CashExchange>();
            const string sql =
                "SELECT e.`id`, DATE_FORMAT(e.`ex_date`, '%Y-%m-%d'), e.`currency`, e.`foreign_amt`, " +
                "e.`booked`, e.`received`, e.`to_acc`, COALESCE(a.`AccountName`, " +
                "IF(e.`to_acc` = '0', 'Cash', e.`to_acc`)), e.`jvno`, e.`note` " +
                $"FROM `{ExchangeTable}` e LEFT JOIN `accounts` a ON a.`id` = e.`to_acc` " +
                "ORDER BY e.`ex_date` DESC, e.`id` DESC;";

            await foreach (var t in PelbeVanDb.MySQLStreamAsync(sql, q => new CashExchange
            {
                Id = q.GetInt32(0), Date = DateTime.ParseExact(q.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                Currency = q.GetString(2), Foreign = q.GetDouble(3), Booked = q.GetDouble(4), Received = q.GetDouble(5),
                ToAccountId = q.GetString(6), ToAccount = q.GetString(7), Jvno = q.GetString(8), Note = q.GetString(9)
            }, cs)) list.Add(t);

            return list;
        }

        /// <summary>
        /// Foreign cash in hand on a date, per currency.
        /// </summary>
        public static async Task<List<CashHolding>> CashHoldingsAsync(DateTime on, string cs = "")
        {
            var receipts = await CashReceiptsAsync(on, cs);
            var all = await CashExchangesAsync(cs);
            // The exchange query has no date filter, so the cut to the date happens here.
            var exchanges = all.Where(x => x.Date.Date <= on.Date).ToList();
            var book = await RateBook.LoadAsync(cs);
            var cat = CurrencyCatalog();

            var list = new List<CashHolding>();
            foreach (var cur in receipts.Select(r => r.Currency)
                                        .Concat(exchanges.Select(x => x.Currency))
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                        .OrderBy(c => c))
            {
                var rs = receipts.Where(r => r.Currency.Equals(cur, StringComparison.OrdinalIgnoreCase)).ToList();
                var xs = exchanges.Where(x => x.Currency.Equals(cur, StringComparison.OrdinalIgnoreCase)).ToList();
                // The market is the latest rate on or before the date. When there is none, Worth
                // and Unrealised are null.
                var hit = book.LatestOn(cur, on);
                var c = PreferredEntry(cat, cur);

                list.Add(new CashHolding
                {
                    Currency = cur, Name = c?.CurrencyName ?? cur, Symbol = c?.Symbol ?? "",
                    Collected = Math.Round(rs.Where(r => r.Foreign > 0).Sum(r => r.Foreign), 2),
                    PaidOut = Math.Round(-rs.Where(r => r.Foreign < 0).Sum(r => r.Foreign), 2),
                    Exchanged = Math.Round(xs.Sum(x => x.Foreign), 2),
                    BookedOnHand = Math.Round(rs.Sum(r => r.Booked) - xs.Sum(x => x.Booked), 2),
                    Market = hit?.Rate, MarketDate = hit?.On,
                    CounterMargin = Math.Round(rs.Sum(r => r.Margin), 2),
                    Realised = Math.Round(xs.Sum(x => x.Gain), 2)
                });
            }
            return list;
        }

        /// <summary>
        /// Changes foreign cash into a cash or bank account. Cash gives up the booked value of what
        /// was changed, the receiving account takes what was received, and the difference goes to
        /// Exchange Gain or Loss.
        /// </summary>
        public static async Task<string> ExchangeCashAsync(DateTime date, string currency, double foreign,
            double received, string toAccountId, string note, IPelbeVanNumberSource numbers, string cs = "")
        {
            currency = (currency ?? "").Trim().ToUpperInvariant();
            toAccountId = (toAccountId ?? "").Trim();
            // Amounts are rounded to cents before the checks, so anything under half a cent counts
            // as zero and is refused.
            foreign = Math.Round(foreign, 2);
            received = Math.Round(received, 2);

            if (foreign <= 0) throw new ArgumentException("Enter how much foreign currency was changed or deposited.");
            if (received <= 0) throw new ArgumentException("Enter how much was received for it.");
            if (toAccountId == "") throw new ArgumentException("Choose the cash or bank account that received the money.");

            // Holdings are worked out as on the exchange date, so cash received after that date
            // cannot be changed on it. The exact match relies on upper-case codes: receipts are
            // read upper-cased and exchanges are stored upper-cased below.
            var hit = (await CashHoldingsAsync(date, cs)).FirstOrDefault(x => x.Currency == currency);
            if (hit == null || hit.OnHand <= 0) throw new InvalidOperationException($"There is no {currency} cash in hand on {date:dd-MM-yyyy}.");
            // Half a cent of slack lets the whole holding be changed when the entered amount
            // differs from OnHand only by rounding.
            if (foreign > hit.OnHand + 0.005)
                throw new InvalidOperationException($"Only {currency} {hit.OnHand:N2} is in hand on {date:dd-MM-yyyy}.");

            // The booked value goes out in proportion; changing all of it takes all of it.
            double booked = foreign >= hit.OnHand - 0.005 ? hit.BookedOnHand : Math.Round(hit.BookedOnHand * foreign / hit.OnHand, 2);
            double gain = Math.Round(received - booked, 2);

            string gl = await PelbeVanBooks.EnsureLedgerAsync(GainLossLedger, 15, 167, numbers, cs);
            // Cash is named directly without a ledger lookup.
            string toName = toAccountId == "0" ? "Cash" : await PelbeVanBooks.LedgerNameAsync(toAccountId, cs);
            string line1 = $"{currency} {foreign:0.00} changed";

            var lines = new List<JournalLine>();
            // When the money goes back into cash itself, the booked value going out and the amount
            // received coming in land on the same ledger. Only their net, the gain, is posted to
            // cash. Received 2600.00 against 2400.00 booked debits cash 200.00 and credits
            // Exchange Gain or Loss 200.00.
            if (toAccountId == "0")
                lines.Add(new JournalLine("0", "Cash", Math.Max(gain, 0), Math.Max(-gain, 0), line1));
            else
            {
                // The receiving account takes the full amount received and cash gives up the
                // booked value. The gain or loss line below balances them, since received = booked
                // + gain.
                lines.Add(new JournalLine(toAccountId, toName, received, 0, line1));
                lines.Add(new JournalLine("0", "Cash", 0, booked, line1));
            }
            // A gain is credited and a loss debited here, on the side opposite the line that
            // carries it, so the journal always balances.
            lines.Add(new JournalLine(gl, GainLossLedger, Math.Max(-gain, 0), Math.Max(gain, 0), line1));

            string jvno = await numbers.NextJournalNoAsync();
            string narration = $"{currency} {foreign:0.00} cash changed for {received:0.00}" +
                               (string.IsNullOrWhiteSpace(note) ? "" : " — " + note.Trim());

            if (!await PelbeVanBooks.PostJournalAsync(jvno, date, narration, lines, "Foreign cash exchange", cs))
                throw new InvalidOperationException("The journal could not be saved. If the books are locked for that date, choose a later date.");

            // The journal is posted first and the exchange row written after it. Holdings subtract
            // only recorded exchanges, so a journal without its row would move booked value out of
            // cash while the foreign money still showed as in hand. That is why the journal is
            // deleted when the row cannot be written.
            if (!await PelbeVanDb.MySQLWorkAsync(
                    $"INSERT INTO `{ExchangeTable}` (`ex_date`, `currency`, `foreign_amt`, `booked`, `received`, `to_acc`, `jvno`, `note`) VALUES " +
                    $"('{date:yyyy-MM-dd}', '{currency}', {N(foreign)}, {N(booked)}, {N(received)}, " +
                    $"'{PelbeVanDb.MEs(toAccountId)}', '{PelbeVanDb.MEs(jvno)}', " +
                    $"'{PelbeVanDb.MEs(Truncate(note?.Trim() ?? "", 200))}');", cs: cs))
            {
                await PelbeVanBooks.DeleteJournalAsync(jvno, cs);
                throw new InvalidOperationException("The exchange could not be recorded; its journal was removed again.");
            }
            return jvno;
        }

        /// <summary>Removes an exchange and its journal, putting the cash back in the till.</summary>
        public static async Task UndoCashExchangeAsync(int id, string cs = "")
        {
            string jv = await PelbeVanDb.MySQLStringAsync(
                $"SELECT `jvno` FROM `{ExchangeTable}` WHERE `id` = {id};", cs);
            // An empty result means no row has that id.
            if (string.IsNullOrEmpty(jv))
                throw new InvalidOperationException("There is no such exchange.");

            // The journal goes first; if it cannot be removed, the exchange row stays and the cash
            // stays out of the till.
            if (!await PelbeVanBooks.DeleteJournalAsync(jv, cs))
                throw new InvalidOperationException(
                    "The journal could not be removed. If the books are locked for that date, " +
                    "unlock them first.");

            await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `{ExchangeTable}` WHERE `id` = {id};", cs: cs);
        }

        public static async Task SetCounterAsync(CounterSetting s, string cs = "")
        {
            string c = (s.Currency ?? "").Trim().ToUpperInvariant();
            if (c.Length != 3)
                throw new ArgumentException("The currency is a three-letter code such as USD.");
            if (c.Equals(await HomeCurrencyAsync(cs), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("That is the home currency.");

            string mode = CounterMode.Normalise(s.Mode);

            // A fixed rate must actually be a rate.
            if (mode == CounterMode.Fixed && s.Margin <= 0)
                throw new ArgumentException("Enter the rate you take the currency at.");

            // A margin of 100 or more would bring the counter rate to zero or below, where
            // CounterRate gives none. A negative margin sets the counter above the market.
            if (mode == CounterMode.Percent && (s.Margin <= -100 || s.Margin >= 100))
                throw new ArgumentException("The margin is a percentage between −100 and 100.");

            // Counter settings are not in the lookup cache, so nothing is invalidated after saving
            // one.
            if (!await PelbeVanDb.MySQLWorkAsync(
                    $"INSERT INTO `{CounterTable}` (`currency`, `accept`, `mode`, `margin`) " +
                    $"VALUES ('{PelbeVanDb.MEs(c)}', {(s.Accept ? 1 : 0)}, '{mode}', {N(s.Margin)}) " +
                    $"ON DUPLICATE KEY UPDATE `accept` = {(s.Accept ? 1 : 0)}, `mode` = '{mode}', " +
                    $"`margin` = {N(s.Margin)};", cs: cs))
                throw new InvalidOperationException("Could not save the counter rate.");
        }

        public static async Task RemoveCounterAsync(string currency, string cs = "")
        {
            await PelbeVanDb.MySQLWorkAsync(
                $"DELETE FROM `{CounterTable}` WHERE `currency` = '" +
                PelbeVanDb.MEs((currency ?? "").Trim().ToUpperInvariant()) + "';", cs: cs);
        }
    }
}

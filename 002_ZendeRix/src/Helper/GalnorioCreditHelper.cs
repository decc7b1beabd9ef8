using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

#nullable enable

namespace ZendeRix.Helper
{
    /// <summary>
    /// PelbeVan side of the GalnoRio credit-ledger outbox.
    ///
    /// Tracks which customer accounts are credit-linked (the per-customer
    /// opt-in lives in customer.moredetails under a 'GalnorioCredit' key, the
    /// queue state in galnorio_outbox), marks linked accounts dirty when their
    /// ledger changes, and hands the drain service the rows that are due.
    /// dirty_seq is read before a push, so a save that lands while the push
    /// is out leaves the row PENDING instead of SENT.
    /// </summary>
    public static class GalnorioCreditHelper
    {
        // A hardcoded constant, never user-supplied, which is why the
        // interpolations below are safe.
        public const string EntityType = "CREDIT";

        // When set, MarkDirtyAsync does nothing.
        public static bool SuppressOutbox { get; set; }

        // Rows with these PelbevanRef values are left out of the push.
        private const string ExcludedPelbevanRefs = "'Disable','Opening'";

        // One document per (Type, Reference), else per (perfix, entryno),
        // else one per row.
        private const string DocKeySql =
            "CASE WHEN `Reference` <> '' THEN CONCAT('R:', `Type`, ':', `Reference`) " +
            "WHEN `entryno` <> '' THEN CONCAT('E:', `perfix`, ':', `entryno`) " +
            "ELSE CONCAT('X:', `id`) END";

        /// <summary>
        /// Set only by InitializeAsync. MarkAllDirtyAsync and SweepDriftedAsync do nothing while it
        /// is false.
        /// </summary>
        private static bool _initialised;

        // ----- links cache ---------------------------------------------------
        // Kept in memory so the capture path can tell a linked account apart
        // without a database round trip.

        // Culture-neutral and case-sensitive by intent - CUST41 and cust41
        // are different customers.
        private static readonly HashSet<string> _linked =
            new(StringComparer.Ordinal);

        /// <summary>
        /// This lock guards both _linked and _initialised.
        /// </summary>
        private static readonly object _linkedLock = new();

        /// <summary>Startup: seed the link cache from the outbox and return
        /// every SENDING row to PENDING.</summary>
        public static async Task InitializeAsync()
        {
            // The ids are gathered outside the lock and swapped in afterwards, so the lock is
            // never held across an await.
            List<string> linked = new();
            await foreach (string id in PelbeVanDb.MySQLStreamAsync(
                               "SELECT `entity_id` FROM `galnorio_outbox` " +
                               "WHERE `entity_type` = 'CREDIT';",
                               r => r.GetString(0)))
            {
                linked.Add(id);
            }

            lock (_linkedLock)
            {
                _linked.Clear();
                foreach (string id in linked)
                {
                    _linked.Add(id);
                }

                // _initialised is set before SENDING rows are reset. Until this point IsLinked is
                // false for everyone, so captures before startup are dropped.
                _initialised = true;
            }

            // Anything left SENDING from a run that died mid-batch would
            // otherwise stay invisible forever (the claim only selects
            // PENDING/FAILED).

            await PelbeVanDb.MySQLWork_NONSYNCAsync(
                "UPDATE `galnorio_outbox` SET `status` = 'PENDING' " +
                "WHERE `entity_type` = 'CREDIT' AND `status` = 'SENDING';")
                .ConfigureAwait(false);
        }

        public static bool IsInitialised
        {
            get { lock (_linkedLock) { return _initialised; } }
        }

        public static bool IsLinked(string accId)
        {
            // Blank ids are never linked, and this check skips the lock.
            if (string.IsNullOrWhiteSpace(accId))
            {
                return false;
            }

            lock (_linkedLock)
            {
                return _linked.Contains(accId);
            }
        }

        public static int LinkedCount
        {
            get { lock (_linkedLock) { return _linked.Count; } }
        }

        // ----- link / unlink -------------------------------------------------

        /// <summary>Opt a customer account into the ledger. Captures the
        /// opening balance as of NOW and returns false if already linked, so
        /// a caller refreshes the opening by unlinking first.</summary>
        public static async Task<bool> LinkCustomerAsync(
            string pelbevanCustomerId, string galnorioUserId)
        {
            if (string.IsNullOrWhiteSpace(pelbevanCustomerId) ||
                string.IsNullOrWhiteSpace(galnorioUserId))
            {
                return false;
            }

            if (IsLinked(pelbevanCustomerId))
            {
                return false;
            }

            double opening = await GetCurrentBalanceAsync(pelbevanCustomerId)
                .ConfigureAwait(false);

            // Taken after the balance read. Postings in between are counted in the opening balance
            // and are not sent as documents only if created before this instant.
            DateTime asOf = DateTime.Now;

            string state = PelbeVanDb.MEs(JsonConvert.SerializeObject(new CreditLinkState
            {
                UserId = galnorioUserId,
                OpeningAmt = opening,
                OpeningAsOf = asOf.ToString("yyyy-MM-dd HH:mm:ss"),
                Enabled = true
            }));

            string id = PelbeVanDb.MEs(pelbevanCustomerId);

            string ts = asOf.ToString("yyyy-MM-dd HH:mm:ss");

            // A false result here leaves no outbox row and no cache entry, so the link can be
            // retried.
            if (!await PelbeVanDb.MySQLWorkAsync(
                    $"UPDATE `customer` SET `moredetails` = " +
                    $"JSON_SET(COALESCE(`moredetails`, '{{}}'), " +
                    $"'$.GalnorioCredit', CAST('{state}' AS JSON)) " +
                    $"WHERE `id` = '{id}';").ConfigureAwait(false))
            {
                return false;
            }

            // A row left over from an earlier link is queued again.
            await PelbeVanDb.MySQLWork_NONSYNCAsync(
                "INSERT INTO `galnorio_outbox` (`entity_type`, `entity_id`, " +
                $"`status`, `dirty_seq`, `synced_seq`, `synced_upto`, " +
                $"`queued_at`, `moredetails`) " +
                $"VALUES ('{EntityType}', '{id}', 'PENDING', 1, 0, " +
                $"'{ts}', '{ts}', '{{}}') " +
                "ON DUPLICATE KEY UPDATE `status` = 'PENDING', " +
                "`dirty_seq` = `dirty_seq` + 1, `next_attempt` = 0;")
                .ConfigureAwait(false);

            // The cache entry is added only after the customer update and the outbox insert. Until
            // then, captures for this account return early.
            lock (_linkedLock)
            {
                _linked.Add(pelbevanCustomerId);
            }

            return true;
        }

        /// <summary>Opt the customer back out: drop the outbox row and clear
        /// the customer.moredetails key.</summary>
        public static async Task UnlinkCustomerAsync(string pelbevanCustomerId)
        {
            if (string.IsNullOrWhiteSpace(pelbevanCustomerId))
            {
                return;
            }

            string id = PelbeVanDb.MEs(pelbevanCustomerId);

            // The outbox row goes first and the cache entry last. A capture in between updates no
            // row.
            await PelbeVanDb.MySQLWork_NONSYNCAsync(
                "DELETE FROM `galnorio_outbox` " +
                $"WHERE `entity_type` = '{EntityType}' " +
                $"AND `entity_id` = '{id}';").ConfigureAwait(false);

            await PelbeVanDb.MySQLWorkAsync(
                $"UPDATE `customer` SET `moredetails` = " +
                $"JSON_REMOVE(COALESCE(`moredetails`, '{{}}'), " +
                $"'$.GalnorioCredit') " +
                $"WHERE `id` = '{id}';").ConfigureAwait(false);

            lock (_linkedLock)
            {
                _linked.Remove(pelbevanCustomerId);
            }
        }

        public static async Task<CreditLinkState?> GetLinkStateAsync(
            string pelbevanCustomerId)
        {
            string json = await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(`moredetails`->>'$.GalnorioCredit', '') " +
                $"FROM `customer` WHERE `id` = '{PelbeVanDb.MEs(pelbevanCustomerId)}';")
                .ConfigureAwait(false);

            // A missing key and malformed JSON both come back as null, because the catch swallows
            // every parse error.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<CreditLinkState>(json);
            }
            catch
            {
                return null;
            }
        }

        // ----- capture (called from the posting path - keep it cheap) --------

        /// <summary>Mark one account dirty so the drain re-pushes it.
        /// Non-linked accounts return after an in-memory check, with no
        /// database round trip at all.</summary>
        public static async Task MarkDirtyAsync(string accId)
        {
            // Blank ids and unlinked accounts cost no database work. SuppressOutbox silences this
            // path only, not MarkAllDirtyAsync or the sweep.
            if (SuppressOutbox || string.IsNullOrWhiteSpace(accId) ||
                !IsLinked(accId))
            {
                return;
            }

            await PelbeVanDb.MySQLWork_NONSYNCAsync(
                "UPDATE `galnorio_outbox` SET `status` = 'PENDING', " +
                "`dirty_seq` = `dirty_seq` + 1, `next_attempt` = 0 " +
                $"WHERE `entity_type` = '{EntityType}' " +
                $"AND `entity_id` = '{PelbeVanDb.MEs(accId)}';")
                .ConfigureAwait(false);
        }

        /// <summary>Dirty every linked account, for changes that touch many
        /// accounts at once.</summary>
        public static async Task MarkAllDirtyAsync()
        {
            // Before startup nothing is marked. Rows stay as they were until InitializeAsync runs.
            if (!IsInitialised)
            {
                return;
            }

            await PelbeVanDb.MySQLWork_NONSYNCAsync(
                "UPDATE `galnorio_outbox` SET `status` = 'PENDING', " +
                "`dirty_seq` = `dirty_seq` + 1, `next_attempt` = 0 " +
                "WHERE `entity_type` = 'CREDIT';").ConfigureAwait(false);
        }

        /// <summary>Backstop for posting paths without a capture hook: dirty
        /// every linked account whose account_balance row changed after
        /// <paramref name="since"/>. Returns the number of outbox rows
        /// touched.</summary>
        public static async Task<int> SweepDriftedAsync(DateTime since)
        {
            if (!IsInitialised || LinkedCount == 0)
            {
                return 0;
            }

            List<string> linked = new();
            await foreach (string id in PelbeVanDb.MySQLStreamAsync(
                               "SELECT DISTINCT `acc_id` " +
                               "FROM `account_balance` " +
                               $"WHERE `updated_at` > '{since:yyyy-MM-dd HH:mm:ss}';",
                               r => r.GetString(0)))
            {
                // Only cached links are kept. Accounts whose outbox row exists but are missing
                // from the cache are not swept.
                if (IsLinked(id))
                {
                    linked.Add(id);
                }
            }

            if (linked.Count == 0)
            {
                return 0;
            }

            int count = 0;

            // Ids are sent 200 per IN list. Example: 450 drifted accounts take three statements of
            // 200, 200 and 50.
            for (int i = 0; i < linked.Count; i += 200)
            {
                string accs = string.Join(", ",
                    linked.Skip(i).Take(200).Select(x => "'" + PelbeVanDb.MEs(x) + "'"));

                // The count includes rows that were already PENDING, because every matching row is
                // updated.
                count += await PelbeVanDb.MySQLWork_NONSYNC_CountAsync(
                    "UPDATE `galnorio_outbox` SET `status` = 'PENDING', " +
                    "`dirty_seq` = `dirty_seq` + 1, `next_attempt` = 0 " +
                    $"WHERE `entity_type` = '{EntityType}' " +
                    $"AND `entity_id` IN ({accs});").ConfigureAwait(false);
            }

            return count;
        }

        // ----- drain helpers -------------------------------------------------

        /// <summary>One claimed outbox row.</summary>
        public sealed class CreditOutboxClaim
        {
            public string EntityId { get; init; } = "";

            /// <summary>
            /// The dirty_seq as read at claim time. MarkSuccessAsync compares it with the live
            /// value to detect saves that landed during the push.
            /// </summary>
            public long DirtySeq { get; init; }

            public DateTime? SyncedUpto { get; init; }

            public int Attempts { get; init; }
        }

        /// <summary>The per-customer opt-in kept in customer.moredetails
        /// under the 'GalnorioCredit' key.</summary>
        public class CreditLinkState
        {
            /// <summary>
            /// These names are the keys stored in customer.moredetails. Renaming a property does
            /// not change the stored key.
            /// </summary>
            [JsonProperty("OpeningAmt")]
            public double OpeningAmt { get; set; }

            [JsonProperty("UserId")]
            public string UserId { get; set; } = "";

            [JsonProperty("OpeningAsOf")]
            public string OpeningAsOf { get; set; } = "";

            [JsonProperty("Enabled")]
            public bool Enabled { get; set; } = true;
        }

        /// <summary>Reads up to <paramref name="max"/> due rows, oldest update
        /// first, then flips each to SENDING with a conditional UPDATE. Only
        /// rows this call actually flipped are returned, so two overlapping
        /// runs cannot both claim a row.</summary>
        public static async Task<List<CreditOutboxClaim>> ClaimDueAsync(int max)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var candidates = new List<CreditOutboxClaim>();

            // All candidates are read to the end before any UPDATE runs. next_attempt is in UTC
            // Unix seconds, matching the values written by the failure and disabled paths.
            await foreach (var c in PelbeVanDb.MySQLStreamAsync(
                               "SELECT `entity_id`, `dirty_seq`, `synced_upto`, " +
                               "`attempts` FROM `galnorio_outbox` " +
                               $"WHERE `entity_type` = '{EntityType}' " +
                               "AND `status` IN ('PENDING', 'FAILED') " +
                               $"AND `next_attempt` <= {now} " +
                               $"ORDER BY `updated_at` ASC LIMIT {Math.Max(1, max)};",
                               r => new CreditOutboxClaim
                               {
                                   EntityId = r.GetString(0),
                                   DirtySeq = r.GetInt64(1),
                                   SyncedUpto = r.IsDBNull(2)
                                       ? null
                                       : r.GetDateTime(2),
                                   Attempts = r.GetInt32(3)
                               }))
            {
                candidates.Add(c);
            }

            var claimed = new List<CreditOutboxClaim>();

            foreach (var c in candidates)
            {
                // The status guard makes the flip conditional: a second run that read the same
                // candidate finds the row already SENDING, gets 0 rows, and skips it.
                int rows = await PelbeVanDb.MySQLWork_NONSYNC_CountAsync(
                    "UPDATE `galnorio_outbox` SET `status` = 'SENDING' " +
                    $"WHERE `entity_type` = '{EntityType}' " +
                    $"AND `entity_id` = '{PelbeVanDb.MEs(c.EntityId)}' " +
                    "AND `status` IN ('PENDING', 'FAILED');").ConfigureAwait(false);

                if (rows > 0)
                {
                    claimed.Add(c);
                }
            }

            return claimed;
        }

        /// <summary>SENT unless a capture save landed while the push was out -
        /// then back to PENDING with synced_seq pinned to what WAS sent, so
        /// dirty_seq - synced_seq is exactly the unconfirmed work left.</summary>
        public static async Task MarkSuccessAsync(
            string entityId, long claimedSeq, DateTime capturedAt)
        {
            // The claim read happens before the push. Example: claimed at 5, two saves during the
            // push raise dirty_seq to 7, so the row goes back to PENDING with synced_seq 5,
            // leaving 2 units of unconfirmed work.
            await PelbeVanDb.MySQLWork_NONSYNCAsync(
                "UPDATE `galnorio_outbox` SET " +
                $"`status` = IF(`dirty_seq` > {claimedSeq}, 'PENDING', 'SENT'), " +
                $"`synced_seq` = {claimedSeq}, " +
                $"`synced_upto` = '{capturedAt:yyyy-MM-dd HH:mm:ss}', " +
                "`attempts` = 0, `next_attempt` = 0, `error` = '' " +
                $"WHERE `entity_type` = '{EntityType}' " +
                $"AND `entity_id` = '{PelbeVanDb.MEs(entityId)}';")
                .ConfigureAwait(false);
        }

        /// <summary>Mark the row FAILED, record the error (truncated to 480
        /// characters) and back off exponentially, capped at 30 minutes.</summary>
        public static async Task MarkFailureAsync(
            string entityId, int attempts, string error)
        {
            // The stored attempts count stops at 12, so it cannot grow without bound across long
            // outages.
            int next = Math.Min(attempts + 1, 12);

            // The delay doubles per attempt and is capped at 1800 seconds. Example: attempts 0
            // gives 2 s, attempts 4 gives 32 s, and from next = 11 on, 2^11 = 2048 is cut to 1800.
            long delay = Math.Min(1800, (long)Math.Pow(2, Math.Min(next, 11)));

            long at = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + delay;

            // A null error is stored as an empty string. Longer messages keep their first 480
            // characters.
            string msg = PelbeVanDb.MEs((error ?? "").Length <= 480
                ? error ?? ""
                : error![..480]);

            await PelbeVanDb.MySQLWork_NONSYNCAsync(
                "UPDATE `galnorio_outbox` SET `status` = 'FAILED', " +
                $"`attempts` = {next}, `next_attempt` = {at}, `error` = '{msg}' " +
                $"WHERE `entity_type` = '{EntityType}' " +
                $"AND `entity_id` = '{PelbeVanDb.MEs(entityId)}';")
                .ConfigureAwait(false);
        }

        /// <summary>The KADA has the credit book switched off. Resending can
        /// not succeed right away, so the row goes back to PENDING with a
        /// 30-minute cooldown and an explanatory error.</summary>
        public static async Task MarkDisabledAsync(string entityId)
        {
            // Status stays PENDING and attempts are untouched, so the switched-off state does not
            // grow the failure backoff.
            long at = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1800;

            await PelbeVanDb.MySQLWork_NONSYNCAsync(
                "UPDATE `galnorio_outbox` SET `status` = 'PENDING', " +
                $"`next_attempt` = {at}, " +
                "`error` = 'Credit book is switched off for this shop in GalnoRio' " +
                $"WHERE `entity_type` = '{EntityType}' " +
                $"AND `entity_id` = '{PelbeVanDb.MEs(entityId)}';")
                .ConfigureAwait(false);
        }

        /// <summary>The drain reads the dirty_seq BEFORE a push, so the row is
        /// not marked SENT if it moved during the call.</summary>
        public static async Task<long> GetDirtySeqAsync(string entityId)
        {
            string seq = await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(`dirty_seq`, 0) FROM `galnorio_outbox` " +
                $"WHERE `entity_type` = '{EntityType}' " +
                $"AND `entity_id` = '{PelbeVanDb.MEs(entityId)}';")
                .ConfigureAwait(false);

            // A missing row or a non-numeric value reads as 0.
            return long.TryParse(seq, out long n) ? n : 0;
        }

        public static async Task<int> PendingCountAsync()
        {
            // PENDING, SENDING and FAILED rows all count, meaning anything not SENT.
            return ZendeRixHelper.ConvertToInt(
                await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM `galnorio_outbox` " +
                    "WHERE `entity_type` = 'CREDIT' " +
                    "AND `status` <> 'SENT';").ConfigureAwait(false));
        }

        /// <summary>debit_total - credit_total from account_balance.</summary>
        public static async Task<double> GetCurrentBalanceAsync(string accId)
        {
            return ZendeRixHelper.ToDouble(
                await PelbeVanDb.MySQLStringAsync(
                    "SELECT COALESCE(SUM(`debit_total` - `credit_total`), 0) " +
                    "FROM `account_balance` " +
                    $"WHERE `acc_id` = '{PelbeVanDb.MEs(accId)}';").ConfigureAwait(false));
        }

        /// <summary>Build one account's push, delta-bounded by
        /// <paramref name="syncedUpto"/>. Returns null if the account is gone,
        /// not actually linked, or its link is disabled.</summary>
        public static async Task<GalnorioCreditAccountPush?> BuildAccountPushAsync(
            string accId, DateTime? syncedUpto, bool fullReplace, DateTime capturedAt)
        {
            CreditLinkState? state = await GetLinkStateAsync(accId)
                .ConfigureAwait(false);

            if (state == null || !state.Enabled ||
                string.IsNullOrWhiteSpace(state.UserId))
            {
                return null;
            }

            // An unreadable OpeningAsOf falls back to DateTime.MinValue, which lets every dated
            // document through the date filter.
            DateTime linkedAt = ParseDate(state.OpeningAsOf) ??
                                DateTime.MinValue;

            var (name, mobNo, creditLimit) =
                await GetCustomerInfoAsync(accId).ConfigureAwait(false);

            // A missing customer row yields an empty name, so this also covers deleted accounts.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // A full replace always restarts from the link time and ignores syncedUpto. A delta
            // with no syncedUpto also falls back to the link time.
            DateTime since = fullReplace ? linkedAt : (syncedUpto ?? linkedAt);

            var push = new GalnorioCreditAccountPush
            {
                PelbevanCustomerId = accId,
                CustomerId = state.UserId,
                Name = name,
                Phone = ToE164(mobNo),
                OpeningBalance = Math.Round(state.OpeningAmt, 2),
                OpeningAsOf = state.OpeningAsOf,
                Balance = Math.Round(await GetCurrentBalanceAsync(accId)
                    .ConfigureAwait(false), 2),
                CreditLimit = creditLimit > 0 ? creditLimit : null,
                FullReplace = fullReplace,
                Entries = await GetDocumentsAsync(
                        accId, linkedAt, since, capturedAt)
                    .ConfigureAwait(false),
                Checkpoint = await GetCheckpointAsync(accId, linkedAt, capturedAt)
                    .ConfigureAwait(false)
            };

            return push;
        }

        /// <summary>Name, mobile number and credit limit of one customer.</summary>
        private static async Task<(string name, string mobNo, double creditLimit)>
            GetCustomerInfoAsync(string accId)
        {
            // Empty values come back when the customer row is missing.
            var result = ("", "", 0.0);

            await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                               "SELECT COALESCE(`Name`, ''), COALESCE(`MobNo`, ''), " +
                               "COALESCE(`Credit`, 0) FROM `customer` " +
                               $"WHERE `id` = '{PelbeVanDb.MEs(accId)}' LIMIT 1;",
                               r => (r.GetString(0), r.GetString(1), r.GetDouble(2))))
            {
                result = row;
                break;
            }

            return result;
        }

        /// <summary>Document rows, one per document key, created after
        /// <paramref name="since"/> and up to <paramref name="capturedAt"/>,
        /// dated on or after the link date, oldest first.</summary>
        private static async Task<List<GalnorioCreditEntryPush>> GetDocumentsAsync(
            string accId, DateTime linkedAt, DateTime since, DateTime capturedAt)
        {
            string id = PelbeVanDb.MEs(accId);

            // The key has the form 'R:' + Type + ':' + Reference. For example, Type "Sale" with
            // Reference "INV-9" gives "R:Sale:INV-9". The MAX() columns pick one value per
            // document when its rows differ.
            string sql =
                $"SELECT {DocKeySql} AS k, MIN(`date`) AS d, MAX(`Type`) AS t, " +
                "MAX(`PelbevanRef`) AS sr, MAX(`Reference`) AS refno, MAX(`perfix`) AS pf, " +
                "MAX(`entryno`) AS en, MAX(`Particular`) AS p, " +
                $"ROUND(SUM(CASE WHEN `AccountCr` = '{id}' THEN `Amount` ELSE 0 END), 2) AS dr, " +
                $"ROUND(SUM(CASE WHEN `AccountDr` = '{id}' THEN `Amount` ELSE 0 END), 2) AS cr " +
                "FROM `acctransaction` " +
                $"WHERE (`AccountCr` = '{id}' OR `AccountDr` = '{id}') " +
                $"AND `PelbevanRef` NOT IN ({ExcludedPelbevanRefs}) " +
                $"AND `date` >= '{linkedAt:yyyy-MM-dd}' " +
                $"AND `created_at` > '{since:yyyy-MM-dd HH:mm:ss}' " +
                $"AND `created_at` <= '{capturedAt:yyyy-MM-dd HH:mm:ss}' " +
                "GROUP BY k HAVING dr <> 0 OR cr <> 0 ORDER BY d ASC LIMIT 5000;";

            var list = new List<GalnorioCreditEntryPush>();

            await foreach (var entry in PelbeVanDb.MySQLStreamAsync(
                               sql,
                               r => new GalnorioCreditEntryPush
                               {
                                   PelbevanEntryId = r.GetString(0),
                                   EntryDate = r.GetDateTime(1).ToString("yyyy-MM-dd"),
                                   DocType = MapDocType(r.GetString(2), r.GetString(3)),
                                   DocNo = BuildDocNo(r.GetString(4), r.GetString(5), r.GetString(6)),
                                   Particulars = r.IsDBNull(7) ? null : r.GetString(7),
                                   Debit = r.GetDouble(8),
                                   Credit = r.GetDouble(9)
                               }))
            {
                list.Add(entry);
            }

            return list;
        }

        /// <summary>Reconciliation totals over every document since the link
        /// so GalnoRio can verify delta integrity after a push.</summary>
        private static async Task<GalnorioCreditCheckpoint> GetCheckpointAsync(
            string accId, DateTime linkedAt, DateTime capturedAt)
        {
            string id = PelbeVanDb.MEs(accId);

            string sql =
                "SELECT COUNT(*), COALESCE(SUM(dr), 0), COALESCE(SUM(cr), 0) FROM (" +
                $"  SELECT ROUND(SUM(CASE WHEN `AccountCr` = '{id}' THEN `Amount` ELSE 0 END), 2) AS dr, " +
                $"  ROUND(SUM(CASE WHEN `AccountDr` = '{id}' THEN `Amount` ELSE 0 END), 2) AS cr " +
                "  FROM `acctransaction` " +
                $"  WHERE (`AccountCr` = '{id}' OR `AccountDr` = '{id}') " +
                $"  AND `PelbevanRef` NOT IN ({ExcludedPelbevanRefs}) " +
                $"  AND `date` >= '{linkedAt:yyyy-MM-dd}' " +
                $"  AND `created_at` > '{linkedAt:yyyy-MM-dd HH:mm:ss}' " +
                $"AND `created_at` <= '{capturedAt:yyyy-MM-dd HH:mm:ss}' " +
                $"  GROUP BY {DocKeySql} HAVING dr <> 0 OR cr <> 0) t;";

            var cp = new GalnorioCreditCheckpoint();

            await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                sql,
                r => new GalnorioCreditCheckpoint
                {
                    DocCount = r.GetInt32(0),
                    DebitSum = Math.Round(r.GetDouble(1), 2),
                    CreditSum = Math.Round(r.GetDouble(2), 2)
                }))
            {
                cp = row;
                break;
            }

            return cp;
        }

        /// <summary>Normalise the legacy Type/sincaref values into the DocType
        /// vocabulary GalnoRio keys off.</summary>
        private static string MapDocType(string type, string pelbevanRef)
        {
            string t = (type ?? "").ToLowerInvariant();
            string s = (pelbevanRef ?? "").ToLowerInvariant();

            // The order matters. "return" is checked first, so a "sale return" maps to RETURN and
            // not SALE. "payment" is matched only on the type.
            if (t.Contains("return") || s.Contains("return"))
            {
                return "RETURN";
            }

            if (t.Contains("receipt") || s.Contains("receipt") ||
                t.Contains("payment"))
            {
                return "RECEIPT";
            }

            if (t.Contains("sale") || t.Contains("invoice") ||
                s.Contains("sale") || s.Contains("invoice"))
            {
                return "SALE";
            }

            if (t.Contains("journal") || s.Contains("journal"))
            {
                return "JOURNAL";
            }

            return "OTHER";
        }

        private static string? BuildDocNo(
            string? reference, string? perfix, string? entryno)
        {
            if (!string.IsNullOrWhiteSpace(reference))
            {
                return reference;
            }

            if (!string.IsNullOrWhiteSpace(entryno))
            {
                // Reference wins. Otherwise perfix "INV" with entryno "42" gives "INV-42", a blank
                // perfix gives just the entryno, and neither gives null.
                return string.IsNullOrWhiteSpace(perfix) ? entryno : $"{perfix}-{entryno}";
            }

            return null;
        }

        /// <summary>E.164 form of the free-text MobNo column: its digits with
        /// a leading '+'. Null when it has fewer than 11 or more than 15
        /// digits - GalnoRio treats the phone as optional.</summary>
        public static string? ToE164(string? mobNo)
        {
            if (string.IsNullOrWhiteSpace(mobNo))
            {
                return null;
            }

            string digits = new(mobNo.Where(char.IsDigit).ToArray());

            // Only 11 to 15 digits are accepted. A bare 10-digit number returns null, and "12 3456
            // 789012" gives "+123456789012".
            if (digits.Length > 10 && digits.Length <= 15)
            {
                return "+" + digits;
            }

            return null;
        }

        private static DateTime? ParseDate(string? s)
        {
            // OpeningAsOf is written as yyyy-MM-dd HH:mm:ss. Other strings parse or fail by the
            // current culture's rules.
            return DateTime.TryParse(s, out DateTime d) ? d : (DateTime?)null;
        }
    }
}

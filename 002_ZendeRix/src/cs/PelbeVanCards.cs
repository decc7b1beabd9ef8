using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZendeRix.cs
    {
    /// <summary>
    /// RFID / magnetic card control.
    ///
    /// A card is an identity. A customer's card resolves to the customer; a member of staff's card resolves
    /// to the staff member and the sign-in linked to them, and can record an attendance punch.
    ///
    /// The code accepts what different readers send:
    ///   • a mag-stripe card in a keyboard-wedge reader — it types the card number, optionally wrapped in
    ///     the ISO framing (Track 1 '%B…^', Track 2 ';…=' or ';…?'),
    ///   • a bare ';…?' burst, whose sentinels are stripped,
    ///   • a proximity reader that types the card's internal ID as hex, possibly byte-reversed.
    ///
    /// An unrecognised swipe resolves to nothing.
    /// </summary>
    public static class PelbeVanCards
        {
        #region CONSTANTS

        /// <summary>
        /// Error is empty on success. IsIn tells whether the punch was an IN.
        /// </summary>
        public sealed record Punch(bool IsIn, DateTime Time, string StaffName, string Error = "");

        public const string Table       = "pelbevan_card";
        public const string CreateTableSql =
            "CREATE TABLE IF NOT EXISTS `pelbevan_card` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `card_no` varchar(64) NOT NULL," +
            "  `kind` varchar(16) NOT NULL DEFAULT 'customer'," +
            "  `ref_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `label` varchar(120) NOT NULL DEFAULT ''," +
            "  `can_login` tinyint NOT NULL DEFAULT 0," +
            "  `can_approve` tinyint NOT NULL DEFAULT 0," +
            "  `status` varchar(16) NOT NULL DEFAULT 'active'," +
            "  `created_by` varchar(80) NOT NULL DEFAULT ''," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  UNIQUE KEY `uq_pelbevan_card_no` (`card_no`)," +
            "  KEY `ix_pelbevan_card_ref` (`kind`, `ref_id`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;";

        /// <summary>
        /// Holds true per connection string only after the table was seen or created, so a failed
        /// check is tried again on the next call.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool> _ready = new();

        /// <summary>Create the card register once. Not created in view-only mode. Returns whether the table exists.</summary>
        public static async Task<bool> EnsureTableAsync(string cs = "")
            {
            if (_ready.TryGetValue(cs, out var done) && done)
                return true;

            bool exists = false;
            try
                {
                // A failing query leaves exists false and falls through to the create attempt.
                exists = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'pelbevan_card';", cs, false) == "1";
                }
            catch { }

            // In view-only mode a missing table stays missing, and every caller gets false or an
            // empty result.
            if (!exists && !PelbeVanDb.IsViewOnlyMode)
                {
                try
                    {
                    await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                    await conn.OpenAsync();
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = CreateTableSql;
                    await cmd.ExecuteNonQueryAsync();
                    exists = true;
                    }
                catch (Exception ex)
                    {
                    MessageBox2.GetService().Debug($"pelbevan_card: {ex.Message}", "Cards");
                    }
                }

            if (exists) _ready[cs] = true;
            return exists;
            }

        #endregion CONSTANTS

        #region CARD READS

        static readonly Regex Track1 = new(@"^%B(\d{4,19})\^", RegexOptions.Compiled);
        static readonly Regex Track2 = new(@"^;(\d{4,19})[=?]", RegexOptions.Compiled);
        static readonly Regex Hex    = new(@"^[0-9A-F]+$", RegexOptions.Compiled);
        static readonly Regex Digits = new(@"^[0-9]+$", RegexOptions.Compiled);

        /// <summary>Strip the stripe framing; the bare number a keyboard-wedge reader would have typed.</summary>
        public static string Normalize(string raw)
            {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var t = raw.Trim();

            // Framed tracks return their digits straight away, skipping the uppercase and
            // separator clean-up below.
            var m = Track1.Match(t); if (m.Success) return m.Groups[1].Value;
            m = Track2.Match(t);     if (m.Success) return m.Groups[1].Value;

            // A ';…?' burst that failed Track2 (letters, or too few or too many digits) keeps its
            // inside. For example, ";01020304?" becomes "01020304".
            if (t.StartsWith(';') && t.EndsWith('?')) t = t[1..^1];

            // Uppercasing lets the Hex pattern, which accepts only A-F, match. For example,
            // "01:02:03:04" becomes "01020304".
            t = t.ToUpperInvariant().Replace(" ", "").Replace(":", "").Replace("-", "");
            // Checked after uppercasing, so a lowercase "0x" is caught too.
            if (t.StartsWith("0X")) t = t[2..];

            // 64 is the width of card_no, so longer input counts as unreadable.
            return t.Length <= 64 ? t : "";
            }

        /// <summary>True when <paramref name="raw"/> starts like an ISO Track 1 or Track 2 magnetic stripe.</summary>
        public static bool LooksLikeStripe(string raw)
            {
            if (raw == null) return false;
            var t = raw.Trim();
            return Track1.IsMatch(t) || Track2.IsMatch(t);
            }

        /// <summary>
        /// Every reading that could be the card on the reader, the normalized form first.
        ///
        /// An even-length hex key of 8 to 20 characters also yields its byte-reversed hex and both byte
        /// orders as decimal (zero-padded to ten digits for 4-byte IDs). A number also yields its value as
        /// hex (at least 8 digits) in both byte orders, and its zero-padded ten-digit and bare forms.
        /// </summary>
        public static List<string> Candidates(string raw)
            {
            var list = new List<string>();
            // Skips empty and repeated readings while keeping insertion order, so the normalized
            // form stays first.
            void add(string v) { if (v.Length > 0 && !list.Contains(v)) list.Add(v); }

            var n = Normalize(raw);
            add(n);
            if (n.Length == 0) return list;               // blank key or unreadable burst: READ NOTHING

            // key burst of hex: the card's internal ID, in either byte order
            if (Hex.IsMatch(n) && n.Length % 2 == 0)
                {
                var len = n.Length;
                // 8 to 20 hex characters is 4 to 10 bytes. For example, "01020304" adds
                // "04030201", "0016909060" and "0067305985". An even-length string of digits is
                // also hex, so it goes through both branches.
                if (len is >= 8 and <= 20)
                    {
                    var big   = Convert.FromHexString(n);
                    var small = big.Reverse().ToArray();
                    add(Convert.ToHexString(small));
                    // Only 4-byte IDs are padded, because their largest value, 4294967295, has ten
                    // digits.
                    add(ToDecimal(big,   pad10: big.Length == 4));
                    add(ToDecimal(small, pad10: big.Length == 4));
                    }
                }

            // the printed number: also read as hex, and with or without leading zeros
            if (Digits.IsMatch(n) && n.Length <= 24)
                {
                var num = BigInteger.Parse(n, CultureInfo.InvariantCulture);
                if (num > 0)
                    {
                    // BigInteger.ToString("X") can lead with a 0 to keep the value positive. For
                    // example, 255 gives "0FF". The trim and padding below turn that into
                    // "000000FF", and its reversed form is "FF000000".
                    var hex = num.ToString("X");
                    if (hex.Length > 1 && hex[0] == '0') hex = hex.TrimStart('0');
                    // An odd length gets a leading zero so FromHexString sees whole bytes.
                    if (hex.Length % 2 == 1) hex = "0" + hex;
                    if (hex.Length < 8)      hex = hex.PadLeft(8, '0');
                    // Beyond 10 bytes the hex forms are skipped, but the decimal forms below are
                    // still added.
                    if (hex.Length <= 20)
                        {
                        var big2 = Convert.FromHexString(hex);
                        add(hex);
                        add(Convert.ToHexString(big2.Reverse().ToArray()));
                        }
                    // For example, "0012345" adds "0000012345" and "12345". A number of ten or
                    // more digits yields the same string twice, and add keeps one.
                    add(n.TrimStart('0').PadLeft(10, '0'));   // member UIDs are 10 digits
                    add(n.TrimStart('0'));
                    }
                }

            return list;
            }

        static string ToDecimal(byte[] bigEndian, bool pad10)
            {
            // Read as unsigned, so a first byte of 0x80 or more does not come out negative.
            var v = new BigInteger(bigEndian, isUnsigned: true, isBigEndian: true).ToString(CultureInfo.InvariantCulture);
            return pad10 ? v.PadLeft(10, '0') : v;
            }

        #endregion CARD READS

        #region RESOLVE

        /// <summary>
        /// One SELECT text per connection string, never cleared here, so the collations read first
        /// are used for the life of the process.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> _selectSql = new();

        /// <summary>
        /// The SELECT list for a card joined to its owner. The card's ref_id is converted to the character
        /// set and collation of the owner table's id column, so the join does not fail on mixed collations.
        /// </summary>
        static async Task<string> SelectCardsAsync(string cs)
            {
            if (_selectSql.TryGetValue(cs, out var cached))
                return cached;

            async Task<string> Join(string table)
                {
                var parts = ((await PelbeVanDb.MySQLStringAsync(
                    "SELECT CONCAT(COALESCE(`CHARACTER_SET_NAME`,''),' ',COALESCE(`COLLATION_NAME`,'')) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '" + table + "' AND COLUMN_NAME = 'id';", cs, false)) ?? "")
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Fewer than two parts (no such column, or an id with no character set such as an
                // integer) leaves ref_id compared as stored.
                return parts.Length == 2 ? $"CONVERT(c.`ref_id` USING {parts[0]}) COLLATE {parts[1]}" : "c.`ref_id`";
                }

            string cu = await Join("customer");
            string st = await Join("staff_register");

            // a staff card's owner is the staff member; any other kind is looked up as a customer
            var sql =
                $"SELECT c.`id`, c.`card_no`, c.`kind`, c.`ref_id`, c.`label`, c.`can_login`, c.`can_approve`, c.`status`, c.`created_by`, c.`created_at`, " +
                $"  CONVERT(COALESCE(IF(c.`kind` = 'staff', CONVERT(TRIM(CONCAT(COALESCE(s.`fname_staff`,''),' ',COALESCE(s.`lname_staff`,''))) USING utf8mb4), " +
                $"    CONVERT(cu.`Name` USING utf8mb4)), '') USING utf8mb4) AS `owner`, " +
                $"  COALESCE(IF(c.`kind` = 'staff', CONVERT(s.`mob_staff` USING utf8mb4), CONVERT(cu.`MobNo` USING utf8mb4)), '') AS `phone` " +
                $"FROM `pelbevan_card` c " +
                $"LEFT JOIN `customer` cu ON c.`kind` <> 'staff' AND cu.`id` = {cu} " +
                $"LEFT JOIN `staff_register` s ON c.`kind` = 'staff' AND s.`id` = {st} ";
            _selectSql[cs] = sql;
            return sql;
            }

        static PelbeVanCard Map(MySqlDataReader r) => new()
            {
            Id = Convert.ToInt32(r["id"]),
            CardNo = PelbeVanDb.SafeStr(r, "card_no"),
            Kind = PelbeVanDb.SafeStr(r, "kind"),
            RefId = PelbeVanDb.SafeStr(r, "ref_id"),
            Label = PelbeVanDb.SafeStr(r, "label"),
            CanLogin = Convert.ToInt32(r["can_login"]) == 1,
            CanApprove = Convert.ToInt32(r["can_approve"]) == 1,
            Status = PelbeVanDb.SafeStr(r, "status"),
            CreatedBy = PelbeVanDb.SafeStr(r, "created_by"),
            CreatedAt = r["created_at"] is DateTime d ? d : null,
            OwnerName = PelbeVanDb.SafeStr(r, "owner"),
            OwnerPhone = PelbeVanDb.SafeStr(r, "phone")
            };

        /// <summary>
        /// Every registered card, newest first. Passing <paramref name="q"/> searches the card number, the
        /// name it was issued to and the label. <paramref name="kind"/> narrows to 'customer' or 'staff'.
        /// </summary>
        public static async Task<List<PelbeVanCard>> ListAsync(string q = "", string kind = "", string refId = "", string cs = "")
            {
            var list = new List<PelbeVanCard>();
            if (!await EnsureTableAsync(cs)) return list;

            // Keeps the WHERE clause valid when no filter is given.
            var where  = new List<string> { "1=1" };
            var ps     = new Dictionary<string, object>();

            if (!string.IsNullOrWhiteSpace(q))
                {
                where.Add("(c.`card_no` LIKE @q OR c.`label` LIKE @q OR cu.`Name` LIKE @q OR cu.`MobNo` LIKE @q OR s.`fname_staff` LIKE @q)");
                ps["@q"] = "%" + q.Trim() + "%";
                }

            // "customer" also takes prepaid cards.
            if (!string.IsNullOrWhiteSpace(kind))
                {
                where.Add(kind == "customer" ? "c.`kind` IN ('customer','prepaid')" : "c.`kind` = @kind");
                ps["@kind"] = kind;
                }

            if (!string.IsNullOrWhiteSpace(refId))
                {
                where.Add("c.`ref_id` = @ref");
                ps["@ref"] = refId.Trim();
                }

            // Returns at most 2000 rows, newest first.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                (await SelectCardsAsync(cs)) +
                "WHERE " + string.Join(" AND ", where) + " ORDER BY c.`id` DESC LIMIT 2000;", Map, cs, ps))
                list.Add(r);

            return list;
            }

        /// <summary>Every card number already registered — for the "this card is already registered" check.</summary>
        public static async Task<HashSet<string>> NumbersAsync(string cs = "")
            {
            // Ordinal, so it matches only the exact stored form. Compare Normalize output against
            // it.
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (!await EnsureTableAsync(cs)) return set;

            await foreach (var n in PelbeVanDb.MySQLStreamAsync(
                "SELECT `card_no` FROM `pelbevan_card`;", r => PelbeVanDb.SafeStr(r, "card_no"), cs))
                set.Add(n);

            return set;
            }

        /// <summary>What a swiped card is worth: the person, and whether the card is ours and active.</summary>
        public static async Task<CardMatch?> ResolveAsync(string raw, string cs = "")
            {
            var cands = Candidates(raw);
            if (cands.Count == 0) return null;

            // Without the card table, the UID lookup below still runs.
            if (await EnsureTableAsync(cs))
                {
                var ps     = new Dictionary<string, object>();
                var names  = new List<string>();
                for (int i = 0; i < cands.Count; i++)
                    {
                    names.Add("@c" + i);
                    ps["@c" + i] = cands[i];
                    }

                PelbeVanCard? card = null;
                // Several readings may match different rows. Active cards sort first, but a
                // blocked card is still returned, so callers check Card.Status.
                await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                    (await SelectCardsAsync(cs)) +
                    $"WHERE c.`card_no` IN ({string.Join(",", names)}) ORDER BY c.`status` = 'active' DESC LIMIT 1;", Map, cs, ps))
                    card = r;

                if (card != null)
                    {
                    var login = "";
                    var loginUser = "";

                    if (card.Kind == "staff")
                        (login, loginUser) = await LoginForStaffAsync(card.RefId, cs);

                    // Falls back to the card label when the owner row is missing or has no name.
                    return new CardMatch
                        {
                        Card      = card,
                        Kind      = card.Kind,
                        RefId     = card.RefId,
                        Name      = card.OwnerName.Length > 0 ? card.OwnerName : card.Label,
                        LoginId   = login,
                        LoginUser = loginUser
                        };
                    }
                }

            // not one of ours: might be the customer's own ID on a membership card.
            // Match the typed string against the member's own UID.
            var id    = (raw ?? "").Trim();
            // The UID check uses the trimmed raw text, not the normalized number. It skips strings
            // under three characters and disabled customers.
            if (id.Length >= 3)
                {
                CardMatch? hit = null;
                await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                    "SELECT `id`, `Name` FROM `customer` WHERE `UID` = @u AND `status` != 'Disabled' LIMIT 1;", r =>
                        new CardMatch { Kind = "customer", RefId = PelbeVanDb.SafeStr(r, "id"), Name = PelbeVanDb.SafeStr(r, "Name") }, cs,
                    new Dictionary<string, object> { ["@u"] = id }))
                    hit = r;
                if (hit != null) return hit;
                }

            return null;
            }

        /// <summary>The sign-in a card opens for a member of staff — the one with the lowest id.</summary>
        public static async Task<(string id, string user)> LoginForStaffAsync(string staffId, string cs = "")
            {
            (string, string) found = ("", "");
            // The cast orders ids numerically, so "9" comes before "10". The result is ("","")
            // when the staff member has no sign-in.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                "SELECT `id`, `username` FROM `login` WHERE `staff_id` = @s ORDER BY CAST(`id` AS UNSIGNED) LIMIT 1;", r =>
                    (PelbeVanDb.SafeStr(r, "id"), PelbeVanDb.SafeStr(r, "username")), cs, new Dictionary<string, object> { ["@s"] = staffId }))
                found = r;
            return found;
            }

        #endregion RESOLVE

        #region SAVE

        /// <summary>
        /// Issue or replace a card. A card number identifies exactly one person, so registering it again is
        /// an edit, not a second row — re-registering a card is the normal case, not an error.
        /// </summary>
        public static async Task<string> SaveAsync(string raw, string kind, string refId, string label, bool canLogin, bool canApprove, string createdBy, string cs = "")
            {
            var no = Normalize(raw);
            // Anything under four characters after Normalize is refused, including unreadable
            // input.
            if (no.Length < 4)            return "Tap or swipe the card, or type its number.";
            if (kind is not ("customer" or "prepaid" or "staff")) return "Choose what the card is for.";
            if (string.IsNullOrWhiteSpace(refId))                 return kind == "staff" ? "Choose the staff member." : "Choose the customer.";
            if (!await EnsureTableAsync(cs))                      return "The card table could not be created.";

            var existing = await ResolveAsync(no, cs);
            // ResolveAsync tries every reading, so a card stored as "04030201" and typed as
            // "01020304" finds the stored row. Writing the stored form makes the upsert hit the
            // unique card_no key instead of adding a second row. A UID-only match has no Card and
            // leaves the number as typed.
            if (existing?.Card is { } card && card.CardNo != no) no = card.CardNo;   // keep the stored form, not the retype

            // The duplicate branch also sets status back to 'active', so re-registering a blocked
            // card unblocks it. It leaves created_by as the first issuer.
            var ok = await PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO `pelbevan_card` (`card_no`,`kind`,`ref_id`,`label`,`can_login`,`can_approve`,`status`,`created_by`) " +
                "VALUES (@no,@kind,@ref,@label,@login,@approve,'active',@by) ON DUPLICATE KEY UPDATE " +
                "`kind`=VALUES(`kind`), `ref_id`=VALUES(`ref_id`), `label`=VALUES(`label`), " +
                "`can_login`=VALUES(`can_login`), `can_approve`=VALUES(`can_approve`), `status`='active';",
                new Dictionary<string, object>
                    {
                    ["@no"] = no, ["@kind"] = kind, ["@ref"] = refId.Trim(), ["@label"] = (label ?? "").Trim(),
                    ["@login"] = (kind == "staff" && canLogin)   ? 1 : 0,
                    ["@approve"] = (kind == "staff" && canApprove) ? 1 : 0,
                    ["@by"] = createdBy ?? ""
                    }, "", cs);

            return ok ? "" : "The card could not be saved.";
            }

        /// <summary>Mark a card lost/stopped without losing its history.</summary>
        public static async Task<bool> SetStatusAsync(string cardNo, bool active, string cs = "")
            {
            // Matches card_no exactly, so pass the stored form, not a fresh read. Any status other
            // than active is written as 'blocked'.
            if (!await EnsureTableAsync(cs)) return false;
            return await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `pelbevan_card` SET `status` = @st WHERE `card_no` = @no;",
                new Dictionary<string, object> { ["@st"] = active ? "active" : "blocked", ["@no"] = cardNo }, "", cs);
            }

        /// <summary>Take a card off the system entirely.</summary>
        public static async Task<bool> DeleteAsync(string cardNo, string cs = "")
            {
            // Matches the exact stored card_no, as SetStatusAsync does.
            if (!await EnsureTableAsync(cs)) return false;
            return await PelbeVanDb.MySQLWorkAsync(
                "DELETE FROM `pelbevan_card` WHERE `card_no` = @no;", new Dictionary<string, object> { ["@no"] = cardNo }, "", cs);
            }

        #endregion SAVE

        #region PUNCH

        /// <summary>
        /// Record a punch from a staff card. Clocking is a toggle: the entry is IN while the day's IN punches
        /// do not outnumber its OUT punches, and OUT otherwise. A second swipe within a minute of the last
        /// punch is taken as a re-read and returns that punch.
        ///
        /// It writes one staff_attendance row per staff member and day, and one attendance_logs row per punch.
        /// </summary>
        public static async Task<Punch> PunchAsync(string staffId, DateTime now, string counterPref, string cs = "")
            {
            var regId = "";
            var name  = "";
            var shift = 0;

            // staffId may be either id. The attendance rows use idstaff_register when it is set,
            // otherwise id.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                "SELECT COALESCE(`idstaff_register`, `id`) AS `reg`, TRIM(CONCAT(COALESCE(`fname_staff`,''),' ',COALESCE(`lname_staff`,''))) AS `name`, " +
                "COALESCE(`moredetails`->>'$.DefaultShiftId', '0') AS `shift`, COALESCE(`status`,'') AS `status` " +
                "FROM `staff_register` WHERE `id` = @id OR `idstaff_register` = @id LIMIT 1;", r =>
                    (reg: PelbeVanDb.SafeStr(r, "reg"), name: PelbeVanDb.SafeStr(r, "name"), shift: PelbeVanDb.SafeStr(r, "shift"), status: PelbeVanDb.SafeStr(r, "status")), cs, new Dictionary<string, object> { ["@id"] = staffId }))
                {
                // A disabled staff member gets an OUT punch carrying the error, and nothing is
                // written.
                if (r.status == "Disabled") return new Punch(false, now, r.name, "This staff member is disabled.");
                regId = r.reg;
                name  = r.name;
                shift = ZendeRixHelper.ConvertToInt(r.shift);
                }

            if (regId.Length == 0) return new Punch(false, now, "", "Staff member not found.");

            // The day comes from the caller's now, so a shift over midnight starts a second day
            // row.
            var date      = now.Date;
            var dateStr   = date.ToString("yyyy-MM-dd");
            var p         = new Dictionary<string, object> { ["@staff"] = regId, ["@date"] = dateStr };

            // reuse the staff member's day row when there is one
            long   rowId   = 0;
            var    idx     = "";
            var    json    = "";

            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                "SELECT `id`, `idx`, COALESCE(`moredetails`,'') AS `md` FROM `staff_attendance` WHERE `staff_id` = @staff AND `att_date` = @date LIMIT 1;", r =>
                    (id: Convert.ToInt64(r["id"]), idx: PelbeVanDb.SafeStr(r, "idx"), md: PelbeVanDb.SafeStr(r, "md")), cs, p))
                {
                rowId = r.id;
                idx   = r.idx;
                json  = r.md;
                }

            // Also reached when the day row exists but its idx is empty.
            if (idx.Length == 0)
                {
                // no day row yet: take the day's idx, else draw one from the attendance counter
                idx = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `idx` FROM `staff_attendance` WHERE `att_date` = @date AND `idx` != '' LIMIT 1;", p, cs) ?? "";

                if (idx.Length == 0)
                    {
                    var pref = PelbeVanDb.MEs(counterPref ?? "");
                    // Bumps the prefix's counter and reads it back in one batch. The new value
                    // becomes the day's idx.
                    idx = await PelbeVanDb.MySQLStringAsync(
                        $"UPDATE `invoiceno` SET `attendance` = `attendance` + 1 WHERE `global_pref` = '{pref}'; " +
                        $"SELECT `attendance` FROM `invoiceno` WHERE `global_pref` = '{pref}';", cs, true) ?? "";
                    // The idx is "ATT-" followed by the day as yyyyMMdd.
                    if (idx.Length == 0) idx = $"ATT-{date:yyyyMMdd}";    // never blocks a punch on a missing counter row
                    }
                }

            // today's logs in order, to work out IN/OUT: the card is always an intent to toggle, but a stray
            // second swipe a few seconds later is a re-read of the same card, not a fresh punch
            var logs = new List<(DateTime time, int io)>();
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                "SELECT `punch_time`, `in_out` FROM `attendance_logs` WHERE `staff_id` = @staff AND DATE(`punch_time`) = @date ORDER BY `punch_time`;", r =>
                    (r.GetDateTime("punch_time"), Convert.ToInt32(r["in_out"])), cs, p))
                logs.Add(r);

            // A swipe less than 60 seconds after the day's last punch writes nothing and returns
            // that punch with its own time. A now earlier than the last punch also lands here,
            // because the difference is negative.
            if (logs.Count > 0 && (now - logs[^1].time).TotalSeconds < 60)
                return new Punch(logs[^1].io == 0, logs[^1].time, name);

            // in_out 0 is IN and 1 is OUT. More INs than OUTs gives OUT, otherwise IN. For
            // example, IN, OUT, IN gives OUT, and an empty day gives IN.
            int inOut = logs.Count(l => l.io == 0) > logs.Count(l => l.io == 1) ? 1 : 0;
            // The new punch is counted in check-in and check-out. logs is never empty from here,
            // so logs[0] exists.
            logs.Add((now, inOut));

            // Takes the earliest IN, or the first log's time when the day has no IN.
            var checkIn  = logs.Where(l => l.io == 0).Select(l => l.time).DefaultIfEmpty(logs[0].time).Min();
            // Takes the latest OUT, or null until the first OUT.
            var checkOut = logs.Any(l => l.io == 1) ? logs.Where(l => l.io == 1).Select(l => l.time).Max() : (DateTime?)null;

            // merge, because an existing day row may carry fields a card has no way to know
            JObject o;
            // Unparseable JSON is replaced by an empty object, dropping what it held.
            try { o = json.Length > 0 ? JObject.Parse(json) : new JObject(); } catch { o = new JObject(); }
            o["StaffId"]      = regId;
            // A stored name and shift win. The remaining fields are rewritten on every punch.
            if (string.IsNullOrEmpty((string)o["StaffName"])) o["StaffName"] = name;
            if (o["ShiftId"]  == null)                        o["ShiftId"]   = shift;
            o["Status"]       = "Present";
            o["Source"]       = "Card";
            o["hasLogs"]      = true;
            o["Datefrm"]      = checkIn.ToString("yyyy-MM-dd HH:mm:ss");
            // Until an OUT exists, Dateto repeats check-in, TimeCheckOut is JSON null and Checkout
            // is empty.
            o["Dateto"]       = (checkOut ?? checkIn).ToString("yyyy-MM-dd HH:mm:ss");
            o["TimeCheckIn"]  = checkIn.TimeOfDay.ToString(@"hh\:mm\:ss");
            o["TimeCheckOut"] = checkOut?.TimeOfDay.ToString(@"hh\:mm\:ss");
            o["Checkin"]      = checkIn.ToString("HH:mm:ss");
            o["Checkout"]     = checkOut?.ToString("HH:mm:ss") ?? "";
            var md            = o.ToString(Formatting.None);

            var wp = new Dictionary<string, object>
                {
                ["@idx"] = idx, ["@date"] = dateStr, ["@staff"] = regId, ["@shift"] = shift, ["@md"] = md,
                ["@time"] = now.ToString("yyyy-MM-dd HH:mm:ss"), ["@io"] = inOut, ["@id"] = rowId
                };

            // An existing row keeps its idx and shift_id. Only the JSON and the source change.
            var ok = rowId > 0
                ? await PelbeVanDb.MySQLWorkAsync("UPDATE `staff_attendance` SET `moredetails` = @md, `att_source` = 'Card' WHERE `id` = @id;", wp, "", cs)
                : await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `staff_attendance` (`idx`, `att_date`, `staff_id`, `shift_id`, `att_source`, `moredetails`) " +
                    "VALUES (@idx, @date, @staff, @shift, 'Card', @md);", wp, "", cs);

            // The log row is written only after the day row. INSERT IGNORE drops a row the table's
            // keys reject rather than failing.
            if (ok) ok = await PelbeVanDb.MySQLWorkAsync(
                "INSERT IGNORE INTO `attendance_logs` (`attendance_id`, `staff_id`, `punch_time`, `in_out`, `machine_id`, `source`) " +
                "VALUES (@idx, @staff, @time, @io, 0, 'Card');", wp, "", cs);

            return ok ? new Punch(inOut == 0, now, name) : new Punch(inOut == 0, now, name, "Attendance could not be saved.");
            }

        #endregion PUNCH
        }
    }

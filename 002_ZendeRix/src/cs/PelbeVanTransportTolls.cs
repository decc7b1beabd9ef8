/*
 * Imports operator toll and fine statements given as delimited text into the transport_toll table,
 * links open entries to a vehicle, a driver and a trip, and posts or unposts them. ImportAsync
 * parses with ParseStatement, skips rows whose (source, txn_ref) key already exists, inserts the
 * rest as Open, then calls MatchOpenAsync over every Open entry. SetTreatmentAsync and IgnoreAsync
 * change only Open entries. PostAsync needs a matched vehicle and an account for the source; it
 * saves an expense, then a driver journal or a trip charge, and marks the entry Posted.
 * UnpostAsync undoes those steps and returns the entry to Open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    // ─────────────────────────────────────────────────────────────────────────
    //  Tolls & fines. Entries come from an operator's statement, are
    //  matched to a vehicle, its driver and a trip, and are posted by
    //  who bears them —
    //    Company   — an expense on the vehicle;
    //    Driver    — the expense, plus a journal that recovers the
    //                amount from a staff driver;
    //    Customer  — the expense, plus a charge line on the matched trip
    //                while that trip is not yet billed.
    //  Saher and Muroor entries are fines, all other sources tolls.
    // ─────────────────────────────────────────────────────────────────────────
    public static class PelbeVanTransportTolls
    {
        /// <summary>
        /// The comparison is case-sensitive; ImportAsync first maps the source onto the casing in
        /// Sources, so "saher" is stored as "Saher" and counts as a fine.
        /// </summary>
        public static bool IsFineSource(string s) { return s == "Saher" || s == "Muroor"; }

        public const string Table = "transport_toll";
        public const string Company = "Company";
        public const string Driver = "Driver";
        public const string Customer = "Customer";
        /// <summary>
        /// SetTreatmentAsync accepts only these exact strings, compared case-sensitively.
        /// </summary>
        public static readonly string[] Treatments = { Company, Driver, Customer };
        /// <summary>
        /// Unknown sources are stored as "Other". The stored casing is also the key PostAsync uses
        /// for settings.TollAccounts and settings.TollTaxPct.
        /// </summary>
        public static readonly string[] Sources = { "FASTag", "Salik", "Darb", "Saher", "Muroor", "Other" };

        /// <summary>
        /// One debit row from a statement. Ref may be empty, in which case ImportAsync builds a key
        /// from the plate, the time and the amount.
        /// </summary>
        public sealed record StatementRow(DateTime Time, string Vehicle, string Place, double Amount, string Ref);

        // ── Table ────────────────────────────────────────────────────────────
        public const string CreateTableSql =
            "CREATE TABLE IF NOT EXISTS `transport_toll` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `kind` varchar(10) NOT NULL DEFAULT 'Toll'," +
            "  `source` varchar(20) NOT NULL DEFAULT ''," +
            "  `txn_ref` varchar(80) NOT NULL DEFAULT ''," +
            "  `txn_time` datetime NOT NULL," +
            "  `vehicle_text` varchar(40) NOT NULL DEFAULT ''," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `vehicle_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `place` varchar(150) NOT NULL DEFAULT ''," +
            "  `amount` double NOT NULL DEFAULT 0," +
            "  `trip_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `driver_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `driver_name` varchar(100) NOT NULL DEFAULT ''," +
            "  `treatment` varchar(10) NOT NULL DEFAULT 'Company'," +
            "  `status` varchar(10) NOT NULL DEFAULT 'Open'," +
            "  `expid` varchar(45) NOT NULL DEFAULT ''," +
            "  `jvno` varchar(45) NOT NULL DEFAULT ''," +
            "  `flag` varchar(200) NOT NULL DEFAULT ''," +
            "  `notes` varchar(300) NOT NULL DEFAULT ''," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  UNIQUE KEY `uq_tt_ref` (`source`, `txn_ref`)," +
            "  KEY `ix_tt_time` (`txn_time`)," +
            "  KEY `ix_tt_vehicle` (`vehicle_id`, `txn_time`)," +
            "  KEY `idx_transport_toll_outlet` (`outlet_id`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; ";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Reads one full row into a TransportToll; moredetails, outlet_id and the audit columns
        /// are not read.
        /// </summary>
        static TransportToll Map(MySqlConnector.MySqlDataReader r) => new TransportToll
        {
            Id = Convert.ToInt64(r["id"], Inv),
            Kind = PelbeVanDb.SafeStr(r, "kind"),
            Source = PelbeVanDb.SafeStr(r, "source"),
            TxnRef = PelbeVanDb.SafeStr(r, "txn_ref"),
            TxnTime = Convert.ToDateTime(r["txn_time"], Inv),
            VehicleText = PelbeVanDb.SafeStr(r, "vehicle_text"),
            VehicleId = PelbeVanDb.SafeStr(r, "vehicle_id"),
            VehicleNo = PelbeVanDb.SafeStr(r, "vehicle_no"),
            Place = PelbeVanDb.SafeStr(r, "place"),
            Amount = PelbeVanTransport.D(r["amount"]),
            TripNo = PelbeVanDb.SafeStr(r, "trip_no"),
            DriverId = PelbeVanDb.SafeStr(r, "driver_id"),
            DriverName = PelbeVanDb.SafeStr(r, "driver_name"),
            Treatment = PelbeVanDb.SafeStr(r, "treatment"),
            Status = PelbeVanDb.SafeStr(r, "status"),
            ExpId = PelbeVanDb.SafeStr(r, "expid"),
            JvNo = PelbeVanDb.SafeStr(r, "jvno"),
            Flag = PelbeVanDb.SafeStr(r, "flag"),
            Notes = PelbeVanDb.SafeStr(r, "notes"),
        };

        // ─────────────────────────────────────────────────────────────────
        //  Import — statements are read as delimited text; rows without a
        //  positive amount, a date or a plate are skipped. Re-importing a
        //  statement adds only the new crossings.
        // ─────────────────────────────────────────────────────────────────
        static List<string> SplitCsv(string line)
        {
            // A comma, a semicolon or a tab each ends a cell, and quotes protect delimiters inside
            // them. For example `"A, B";12` gives ["A, B", "12"]. Cells are trimmed.
            var cells = new List<string>();
            var cur = new StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (q)
                {
                    // Inside quotes a doubled quote yields one literal quote, and the extra
                    // character is skipped.
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else if (c == '"') q = false;
                    else cur.Append(c);
                }
                else if (c == '"') q = true;
                else if (c == ',' || c == ';' || c == '\t') { cells.Add(cur.ToString().Trim()); cur.Clear(); }
                else cur.Append(c);
            }
            // The last cell is always added, so "a,b," gives three cells, the last one empty, and
            // an empty line gives one empty cell.
            cells.Add(cur.ToString().Trim());
            return cells;
        }

        // Case-insensitive: an exact header name first, then a header
        // containing one, each pass in the list's order.
        static int Find(List<string> head, string[] names, params int[] skip)
        {
            // The skip indexes keep a column that was already chosen from being reused. With a
            // header "Transaction Date Time", the contains pass for "time" would otherwise hit the
            // date column again.
            foreach (var n in names)
                for (int i = 0; i < head.Count; i++)
                    if (!skip.Contains(i) && head[i].Equals(n, StringComparison.OrdinalIgnoreCase)) return i;
            foreach (var n in names)
                for (int i = 0; i < head.Count; i++)
                    if (!skip.Contains(i) && head[i].Contains(n, StringComparison.OrdinalIgnoreCase)) return i;
            // -1 means no column was found; the Cell helper in ParseStatement turns that index
            // into "".
            return -1;
        }

        /// <summary>
        /// More specific names come first, because the whole exact pass runs before the contains
        /// pass and a bare "date" would be contained in many headers.
        /// </summary>
        static readonly string[] DateCols = {
            "transaction date time", "transaction date & time", "date & time", "date time", "datetime",
            "transaction date", "txn date", "trip date", "violation date", "crossing date", "date"
        };
        static readonly string[] TimeCols = { "transaction time", "txn time", "crossing time", "violation time", "time" };
        static readonly string[] VehicleCols = {
            "vehicle number", "vehicle no", "vehicle reg no", "vehicle registration number",
            "plate number", "plate no", "plate", "vrn", "vehicle"
        };
        static readonly string[] PlaceCols = {
            "toll plaza name", "toll plaza", "plaza name", "plaza", "toll gate", "gate",
            "location", "place", "description", "remarks"
        };
        /// <summary>
        /// "debit amount" is listed before "amount", so when a header has both "Credit Amount" and
        /// "Debit Amount" the exact pass picks the debit column.
        /// </summary>
        static readonly string[] AmountCols = {
            "debit amount", "toll amount", "fine amount", "violation amount", "debit", "amount (aed)",
            "amount (inr)", "amount (sar)", "amount", "fare"
        };
        /// <summary>
        /// ParseStatement skips the date, vehicle and amount columns when looking for the
        /// reference.
        /// </summary>
        static readonly string[] RefCols = {
            "transaction id", "txn id", "transaction reference", "reference number", "reference no",
            "ref no", "reference", "ticket number", "violation number", "fine number", "trip id"
        };

        /// <summary>
        /// Formats are day-first and read with the invariant culture, so "03/04/2024" is read as
        /// the 3rd of April. Date-only formats give midnight.
        /// </summary>
        static readonly string[] DateFormats = {
            "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm",
            "dd-MMM-yyyy HH:mm:ss", "dd-MMM-yyyy HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm",
            "yyyy-MM-ddTHH:mm:ss", "dd MMM yyyy HH:mm", "dd/MM/yyyy hh:mm tt", "dd-MM-yyyy hh:mm tt",
            "dd/MM/yyyy hh:mm:ss tt", "dd-MM-yyyy", "dd/MM/yyyy", "dd-MMM-yyyy", "yyyy-MM-dd",
            "dd MMM yyyy", "d/M/yyyy", "d-M-yyyy"
        };

        /// <summary>
        /// A null text is treated as empty, which matches no format and returns false.
        /// </summary>
        public static bool TryDate(string text, out DateTime d) =>
            DateTime.TryParseExact((text ?? "").Trim(), DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces, out d);

        public static (List<StatementRow> Rows, string Note) ParseStatement(string text)
        {
            // Blank lines are dropped first, so the 15-line header search counts only non-empty
            // lines.
            var lines = (text ?? "").Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
            var rows = new List<StatementRow>();
            // The first of the first 15 lines that names a date, a vehicle and an amount column is
            // taken as the header. Lines above it, such as statement titles, are ignored, and only
            // this one header is used, because the loop returns inside.
            for (int i = 0; i < Math.Min(lines.Count, 15); i++)
            {
                var head = SplitCsv(lines[i]);
                int cDate = Find(head, DateCols);
                int cVeh = Find(head, VehicleCols);
                int cAmt = Find(head, AmountCols);
                if (cDate < 0 || cVeh < 0 || cAmt < 0) continue;
                // The time column may not be the date column, which matters when one "date time"
                // header holds both.
                int cTime = Find(head, TimeCols, cDate);
                int cPlace = Find(head, PlaceCols, cVeh);
                int cRef = Find(head, RefCols, cDate, cVeh, cAmt);

                string Cell(List<string> c, int k) => k >= 0 && k < c.Count ? c[k] : "";
                for (int r = i + 1; r < lines.Count; r++)
                {
                    var c = SplitCsv(lines[r]);
                    double amt;
                    // Only digits, '-' and '.' are kept before parsing, so "AED 85.50" becomes
                    // 85.5. Zero, negative and unparsable amounts (credits, totals, blanks) are
                    // skipped.
                    if (!double.TryParse(new string(Cell(c, cAmt).Where(ch => char.IsDigit(ch) || ch == '-' || ch == '.').ToArray()),
                            NumberStyles.Float, Inv, out amt) || amt <= 0) continue;
                    // When there is a time column and the date cell has no ':', the time is
                    // appended: "05/03/2024" and "14:20" give "05/03/2024 14:20", which matches
                    // "dd/MM/yyyy HH:mm". If that fails, the date cell alone is tried.
                    if (!TryDate(Cell(c, cDate) + (cTime >= 0 && !Cell(c, cDate).Contains(':') ? " " + Cell(c, cTime) : ""), out var time)
                        && !TryDate(Cell(c, cDate), out time)) continue;
                    var veh = Cell(c, cVeh);
                    if (veh.Length == 0) continue;
                    // The amount is rounded to 2 decimals here, so the duplicate key built in
                    // ImportAsync uses the same rounded value on every import.
                    rows.Add(new StatementRow(time, veh, Cell(c, cPlace), Math.Round(amt, 2), Cell(c, cRef)));
                }
                // An empty note means rows were found.
                return (rows, rows.Count == 0 ? "The statement has no debit rows." : "");
            }
            // Reached only when none of the first 15 non-empty lines has all three required
            // columns.
            return (rows, "The statement needs columns for the date, the vehicle (plate) and the amount.");
        }

        /// <summary>
        /// Keeps letters and digits, upper-cased, so "dl 01-ab 1234" and "DL01AB1234" compare
        /// equal. Null gives "".
        /// </summary>
        public static string Plate(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

        public static async Task<(int Added, int Dup, int Unmatched, string Note)> ImportAsync(string source, string text, string cs = "")
        {
            // Makes sure the tables exist before any read or write in this import.
            await PelbeVanTransport.EnsureTablesAsync(cs);
            source = Sources.FirstOrDefault(x => x.Equals((source ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Other";
            var (rows, note) = ParseStatement(text);
            // Nothing is written when no rows parsed; the note says why.
            if (rows.Count == 0) return (0, 0, 0, note);

            int added = 0, dup = 0;
            string kind = IsFineSource(source) ? "Fine" : "Toll";
            foreach (var r in rows)
            {
                // Without a statement reference, the key has the form
                // "PLATE|yyyyMMddHHmmss|85.00". A second crossing with the same plate, second and
                // amount therefore counts as a duplicate.
                string key = r.Ref.Length > 0 ? r.Ref : $"{Plate(r.Vehicle)}|{r.Time:yyyyMMddHHmmss}|{r.Amount.ToString("0.00", Inv)}";
                // The key is cut to 80 characters, the same as the insert, and it mirrors the
                // unique key on (source, txn_ref). This makes a re-imported statement count its
                // old rows as Dup, and a row repeated within one statement counts too, since its
                // first copy is already inserted.
                if (await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `transport_toll` WHERE `source` = @s AND `txn_ref` = @r LIMIT 1;",
                        new Dictionary<string, object> { ["@s"] = source, ["@r"] = PelbeVanTransport.Cut(key, 80) }, cs) == "1") { dup++; continue; }
                // Only these columns are set; treatment defaults to Company and status to Open. A
                // failed insert counts as neither added nor duplicate.
                if (await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `transport_toll` (`kind`,`source`,`txn_ref`,`txn_time`,`vehicle_text`,`place`,`amount`) " +
                    "VALUES (@k,@s,@r,@t,@v,@pl,@a);",
                    new Dictionary<string, object> { ["@k"] = kind, ["@s"] = source, ["@r"] = PelbeVanTransport.Cut(key, 80), ["@t"] = r.Time,
                        ["@v"] = PelbeVanTransport.Cut(r.Vehicle, 40), ["@pl"] = PelbeVanTransport.Cut(r.Place, 150), ["@a"] = r.Amount }, "", cs)) added++;
            }
            // Matching runs over every Open entry, not just the new ones, so the unmatched count
            // covers earlier imports too.
            int unmatched = await MatchOpenAsync(cs);
            return (added, dup, unmatched, "");
        }

        // Re-resolves the vehicle (by plate, exact or by a common ending of
        // at least four characters), its driver and the trip for every
        // OPEN entry, and flags what needs a look.
        // Returns the open entries with no vehicle.
        public static async Task<int> MatchOpenAsync(string cs = "")
        {
            // When two vehicles share a normalized plate, the first one listed wins.
            var vehicles = await PelbeVanTransport.ListVehiclesAsync(true, cs);
            var byPlate = vehicles.GroupBy(v => Plate(v.VehicleNo)).ToDictionary(g => g.Key, g => g.First());

            var open = await PelbeVanDb.MySQLSelectTAsync<TransportToll>(
                "SELECT * FROM `transport_toll` WHERE `status` = 'Open';", Map, cs) ?? new List<TransportToll>();

            int unmatched = 0;
            foreach (var t in open)
            {
                string plate = Plate(t.VehicleText);
                // If there is no exact plate, the first vehicle whose plate (at least 4
                // characters) ends with the statement plate, or is the ending of it, is used. For
                // example, statement text "AB1234" matches a vehicle "DL01AB1234".
                TransportVehicle v = byPlate.TryGetValue(plate, out var hit) ? hit
                    : vehicles.FirstOrDefault(x => Plate(x.VehicleNo).Length >= 4
                        && (plate.EndsWith(Plate(x.VehicleNo), StringComparison.Ordinal) || Plate(x.VehicleNo).EndsWith(plate, StringComparison.Ordinal)));
                // Every field is reset on each run, so fixing a vehicle number and matching again
                // replaces stale links. The vehicle's own driver is the starting guess, and a
                // matched trip's driver replaces it.
                t.VehicleId = v?.Id ?? "";
                t.VehicleNo = v?.VehicleNo ?? "";
                t.TripNo = "";
                t.DriverId = v?.DriverId ?? "";
                t.DriverName = v?.DriverName ?? "";

                // Prefer the trip whose window covers the crossing, else
                // the most recent trip of the vehicle that day.
                var flags = new List<string>();
                if (v == null) { unmatched++; flags.Add("No vehicle with this plate."); }
                else
                {
                    // The ORDER BY puts trips whose start–end window contains the crossing first,
                    // then the highest id. Cancelled trips never match.
                    var hit2 = (await PelbeVanDb.MySQLSelectTAsync<TripHit>(
                        "SELECT `trip_no`, `driver_id`, `driver_name` FROM `transport_trip` WHERE `vehicle_id` = @v " +
                        "AND `status` <> 'Cancelled' AND ((`start_time` IS NOT NULL AND `end_time` IS NOT NULL AND @t BETWEEN `start_time` AND `end_time`) " +
                        "OR `trip_date` = DATE(@t)) ORDER BY (`start_time` IS NOT NULL AND `end_time` IS NOT NULL AND @t BETWEEN `start_time` AND `end_time`) DESC, `id` DESC LIMIT 1;",
                        r => new TripHit(PelbeVanDb.SafeStr(r, "trip_no"), PelbeVanDb.SafeStr(r, "driver_id"), PelbeVanDb.SafeStr(r, "driver_name")), cs,
                        new Dictionary<string, object> { ["@v"] = v.Id, ["@t"] = t.TxnTime })
                        ?? new List<TripHit>()).FirstOrDefault();
                    // A trip row with an empty trip number is ignored, and the vehicle's driver
                    // stays.
                    if (hit2 != null && hit2.No.Length > 0)
                    {
                        t.TripNo = hit2.No;
                        if (hit2.Id.Length > 0) { t.DriverId = hit2.Id; t.DriverName = hit2.Name; } // that trip's driver holds the car
                    }
                    // A toll already claimed in cash shows here: posting
                    // both would count it twice.
                    if (t.Kind == "Toll")
                    {
                        // The check looks for an active Toll expense on the same vehicle and day
                        // whose amount is within 0.01. Expenses whose notes start with "Statement"
                        // are excluded, which leaves out the ones PostAsync itself saves for this
                        // register. Fines are not checked.
                        string already = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT e.`expid` FROM `expence` e WHERE {PelbeVanTransportExpense.Field("e", "VehicleId")} = @v AND {PelbeVanTransportExpense.Field("e", "Category")} = 'Toll' " +
                            $"AND {PelbeVanTransportExpense.ActiveSql("e")} AND e.`Date` = DATE(@t) AND ABS(e.`Amount` - @a) < 0.01 AND {PelbeVanTransportExpense.Field("e", "Notes")} NOT LIKE 'Statement %' LIMIT 1;",
                            new Dictionary<string, object> { ["@v"] = v.Id, ["@t"] = t.TxnTime, ["@a"] = t.Amount }, cs) ?? "";
                        if (already.Length > 0) flags.Add("Also claimed in cash (expense " + already + ").");
                    }
                }
                // With no issues the flag becomes empty, clearing any earlier one.
                t.Flag = string.Join(" ", flags);
                // The status guard keeps an entry that was posted or ignored during the run from
                // having its details overwritten. The treatment is never changed here.
                await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `transport_toll` SET `vehicle_id` = @v, `vehicle_no` = @vn, `trip_no` = @tr, `driver_id` = @d, `driver_name` = @dn, `flag` = @f WHERE `id` = @id AND `status` = 'Open';",
                    new Dictionary<string, object> { ["@v"] = t.VehicleId, ["@vn"] = t.VehicleNo, ["@tr"] = t.TripNo, ["@d"] = t.DriverId,
                        ["@dn"] = PelbeVanTransport.Cut(t.DriverName, 100), ["@f"] = PelbeVanTransport.Cut(t.Flag, 200), ["@id"] = t.Id }, "", cs);
            }
            return unmatched;
        }

        // ─────────────────────────────────────────────────────────────────
        //  Register and treatment
        // ─────────────────────────────────────────────────────────────────
        private sealed record TripHit(string No, string Id, string Name);

        public static async Task<List<TransportToll>> ListAsync(DateTime from, DateTime to, string status = "", string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // The end date is inclusive: the bound is the next midnight. With from and to on the
            // same day, the whole of that day is listed.
            var q = new Dictionary<string, object> { ["@f"] = from.Date, ["@t"] = to.Date.AddDays(1) };
            q["@s"] = status ?? "";
            // Open entries come first, then the newest crossings, capped at 5000 rows.
            return await PelbeVanDb.MySQLSelectTAsync<TransportToll>(
                "SELECT * FROM `transport_toll` WHERE `txn_time` >= @f AND `txn_time` < @t" +
                (string.IsNullOrEmpty(status) ? "" : " AND `status` = @s") +
                " ORDER BY `status` = 'Open' DESC, `txn_time` DESC, `id` DESC LIMIT 5000;", Map, cs, q)
                ?? new List<TransportToll>();
        }

        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        public static async Task<TransportToll> GetAsync(long id, string cs = "") =>
            (await PelbeVanDb.MySQLSelectTAsync<TransportToll>("SELECT * FROM `transport_toll` WHERE `id` = @id;", Map, cs, new Dictionary<string, object> { ["@id"] = id }) ?? new List<TransportToll>()).FirstOrDefault();

        public static async Task<string> SetTreatmentAsync(long id, string treatment, string cs = "")
        {
            // Only an Open entry's treatment can change; unpost a posted one first.
            if (!Treatments.Contains(treatment)) return "Pick who bears it.";
            return await PelbeVanDb.MySQLWorkAsync("UPDATE `transport_toll` SET `treatment` = @tr WHERE `id` = @id AND `status` = 'Open';",
                new Dictionary<string, object> { ["@tr"] = treatment, ["@id"] = id }, "", cs) ? "" : "It could not be changed.";
        }

        /// <summary>
        /// An Ignored entry is no longer read by MatchOpenAsync and cannot be posted.
        /// </summary>
        public static async Task<string> IgnoreAsync(long id, string cs = "") =>
            await PelbeVanDb.MySQLWorkAsync("UPDATE `transport_toll` SET `status` = 'Ignored' WHERE `id` = @id AND `status` = 'Open';",
                new Dictionary<string, object> { ["@id"] = id }, "", cs) ? "" : "It could not be changed.";

        // ─────────────────────────────────────────────────────────────────
        //  Posting
        //   Every treatment saves an expense on the vehicle, paid from the
        //   source's account. Driver: a journal recovers the amount from
        //   the driver. Customer: a charge line on the trip, which must
        //   not be billed yet.
        // ─────────────────────────────────────────────────────────────────
        public static async Task<string> PostAsync(long id, string userId, IPelbeVanTransportNumbers numbers, string cs = "")
        {
            var t = await GetAsync(id, cs);
            if (t == null) return "The entry no longer exists.";
            // Posted and Ignored entries are refused, with the status in lower case.
            if (!t.IsOpen) return "It is already " + t.Status.ToLowerInvariant() + ".";
            if (t.VehicleId.Length == 0) return "No vehicle has the plate " + t.VehicleText + ": add the vehicle or fix its number, then match again.";
            var settings = await PelbeVanTransport.LoadSettingsAsync(cs);
            // Each source needs its own paying account in the settings, keyed by the stored source
            // name.
            if (!settings.TollAccounts.TryGetValue(t.Source, out string account) || string.IsNullOrWhiteSpace(account))
                return "Pick the account " + t.Source + " deductions come from (Tolls & fines ▸ account), then post.";
            // Drivers supplied by an agency ("AG:") cannot be charged.
            bool agencyOwn = t.DriverId.Length > 0 && !t.DriverId.StartsWith("AG:", StringComparison.Ordinal);
            // agencyOwn is true only for a non-empty driver id without the "AG:" prefix, so a
            // Driver treatment with no driver is refused too.
            if (t.Treatment == Driver && !agencyOwn) return "Only a staff driver can be charged: pick Company, or set the trip's driver.";
            TransportTrip trip = null;
            if (t.Treatment == Customer)
            {
                // The Customer treatment needs a matched trip that is not yet billed; these checks
                // run before anything is saved.
                trip = t.TripNo.Length > 0 ? await PelbeVanTransport.GetTripAsync(t.TripNo, cs) : null;
                if (trip == null) return "No trip matched: the toll can only be recharged on a trip.";
                if (trip.IsBilled) return "Trip " + trip.TripNo + " is already billed: add the toll on the invoice, or pick Company.";
            }

            // The tax rate follows the source's setting; none when unset.
            double tax = settings.TollTaxPct.TryGetValue(t.Source, out double pct) ? pct : 0;
            // Fines are booked under the Other category and tolls under Toll. The same category
            // selects the ledger that a driver recovery credits.
            string category = t.Kind == "Fine" ? "Other" : "Toll";
            // The expense is saved first for every treatment. The later steps disable it if they
            // fail, so the entry stays Open with nothing left behind.
            var (err, expid) = await PelbeVanTransportExpense.SaveAsync(new TransportExpenseInput
            {
                Date = t.TxnTime.Date,
                VehicleId = t.VehicleId,
                TripNo = t.TripNo,
                Category = category,
                Amount = t.Amount,
                TaxPct = tax,
                PaidFromId = account,
                BillNo = PelbeVanTransport.Cut(t.TxnRef, 45),
                DriverId = t.DriverId,
                Notes = PelbeVanTransport.Cut($"Statement {t.Source} · {t.Kind.ToLowerInvariant()} · {t.Place} · {t.TimeText}", 200)
            }, userId, numbers, cs);
            if (err.Length > 0) return err;
            string jvno = "";

            // For an amount of 85, the driver's account is debited 85 and the category ledger is
            // credited 85 on the vehicle's cost centre.
            if (t.Treatment == Driver)
            {
                var v = await PelbeVanTransport.GetVehicleAsync(t.VehicleId, cs);
                string ledger = await PelbeVanTransport.CategoryLedgerAsync(category, numbers, cs);
                jvno = await numbers.NextJournalNoAsync();
                // Debit the driver, credit the category's ledger on the
                // vehicle's cost centre.
                bool ok = await PelbeVanBooks.PostJournalAsync(jvno, t.TxnTime.Date,
                    PelbeVanTransport.Cut($"{t.Kind} recovered from {t.DriverName} · {t.Source} {t.TxnRef}", 250),
                    new[] {
                        new JournalLine(t.DriverId, t.DriverName, t.Amount, 0, t.Kind + " " + t.TxnRef, ""),
                        new JournalLine(ledger, await PelbeVanBooks.LedgerNameAsync(ledger, cs), 0, t.Amount, t.Kind + " " + t.TxnRef, v?.CostCentreId ?? "")
                    }, "Transport toll", cs);
                // The expense just saved is disabled and the entry stays Open, so it can be posted
                // again later.
                if (!ok) { await PelbeVanTransportExpense.DisableAsync(expid, cs); return "The driver's recovery could not be posted (are the books locked for that date?)."; }
            }
            else if (trip != null)
            {
                // The "toll:<id>" note tags the charge line so UnpostAsync can find and remove
                // exactly this line.
                trip.Charges.Add(new TripCharge
                {
                    Type = "Toll",
                    Name = (t.Kind == "Fine" ? "Fine " : "Toll ") + t.Place,
                    Kind = "Actual",
                    Qty = 1,
                    Amount = t.Amount,
                    Rate = t.Amount,
                    // An untaxed toll passes through as pure agent.
                    PureAgent = tax == 0,
                    Notes = "toll:" + t.Id.ToString(Inv)
                });
                // The first item of the result is the error text; empty means the trip was saved.
                string err2 = (await PelbeVanTransport.SaveTripAsync(trip, "Toll register", "", cs)).Item1;
                if (err2.Length > 0) { await PelbeVanTransportExpense.DisableAsync(expid, cs); return err2; }
            }

            // expid and jvno are stored so UnpostAsync can undo them; jvno stays empty unless the
            // driver bore the cost.
            await PelbeVanDb.MySQLWorkAsync("UPDATE `transport_toll` SET `status` = 'Posted', `expid` = @e, `jvno` = @j WHERE `id` = @id;",
                new Dictionary<string, object> { ["@e"] = expid, ["@j"] = jvno, ["@id"] = id }, "", cs);
            return "";
        }

        // Taking a posting back: the line leaves the trip (refused once
        // the trip is billed), the expense and any journal go with it,
        // and the entry returns to Open with its details intact — so a
        // mistaken treatment is corrected by unposting and posting again.
        public static async Task<string> UnpostAsync(long id, string cs = "")
        {
            var t = await GetAsync(id, cs);
            // A missing entry and one that is not Posted get the same answer.
            if (t == null || !t.IsPosted) return "Only a posted entry can be taken back.";
            // The trip line is removed first, because a billed trip refuses the unpost before the
            // expense or the journal is touched.
            if (t.Treatment == Customer && t.TripNo.Length > 0)
            {
                var trip = await PelbeVanTransport.GetTripAsync(t.TripNo, cs);
                // If the trip can no longer be read, the charge step is skipped and the rest of
                // the unpost goes on.
                if (trip != null)
                {
                    if (trip.IsBilled) return "Trip " + trip.TripNo + " is billed with this toll on it: take it off the invoice first.";
                    // Every charge tagged with this entry's id is removed, even if there are
                    // several.
                    trip.Charges.RemoveAll(c => c.Notes == "toll:" + t.Id.ToString(Inv));
                    string terr = (await PelbeVanTransport.SaveTripAsync(trip, "Toll register", "", cs)).Item1;
                    if (terr.Length > 0) return terr;
                }
            }
            if (t.ExpId.Length > 0)
            {
                string err = await PelbeVanTransportExpense.DisableAsync(t.ExpId, cs);
                // An expense that is already gone does not block the unpost; any other error stops
                // it before the journal is deleted.
                if (err.Length > 0 && !err.Contains("not found")) return err;
            }
            // The result of the journal delete is not checked.
            if (t.JvNo.Length > 0) await PelbeVanBooks.DeleteJournalAsync(t.JvNo, cs);
            // Only status, expid and jvno are reset; the treatment, trip, driver and flag stay, so
            // the entry can be posted again as it is or after a new treatment.
            await PelbeVanDb.MySQLWorkAsync("UPDATE `transport_toll` SET `status` = 'Open', `expid` = '', `jvno` = '' WHERE `id` = @id;",
                new Dictionary<string, object> { ["@id"] = id }, "", cs);
            return "";
        }
    }
}

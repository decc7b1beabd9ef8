using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;

namespace ZendeRix.cs
{
    /// <summary>
    /// The Transport add-on: trucks, trips, vehicle hire, quarry dues and their settings. Its
    /// tables live in the transport database. Trip and settlement numbers come from their own
    /// counter columns on the <c>invoiceno</c> row.
    /// </summary>
    public static partial class PelbeVanTransport
    {
        // ---------------------------------------------------------------------------
        //  Tables
        // ---------------------------------------------------------------------------

        /// <summary>True when the transport tables are known to be filed for this connection.</summary>
        public static bool IsReady(string cs = "")
            => _ready.TryGetValue(cs, out var ready) && ready;

        /// <summary>Whether the transport trip table exists. A miss is remembered for five minutes.</summary>
        public static async Task<bool> TablesExistAsync(string cs = "")
        {
            if (IsReady(cs)) return true;
            // A failed query leaves has false. An error is therefore remembered as a miss for five
            // minutes, just like an absent table.
            if (_absentUntil.TryGetValue(cs, out var until) && until > DateTime.UtcNow) return false;
            var has = false;
            try
            {
                has = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'transport_trip';",
                    cs, false) == "1";
            }
            catch { }
            // A miss is remembered for five minutes so it is not asked again on every call.
            if (!has) _absentUntil[cs] = DateTime.UtcNow.AddMinutes(5);
            return has;
        }

        public static async Task<bool> EnsureTablesAsync(string cs = "")
        {
            if (IsReady(cs)) return true;           // already filed
            // Callers for every connection string wait on the same lock. The check before it lets
            // a ready connection skip the wait.
            await _ensureLock.WaitAsync();
            try
            {
                // A second caller finds them filed by the first and does no work at all.
                return IsReady(cs) || await EnsureTablesCoreAsync(cs);
            }
            finally { _ensureLock.Release(); }
        }

        private static async Task<bool> EnsureTablesCoreAsync(string cs)
        {
            var exists = false;
            try
            {
                var present = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME IN " +
                    "(" + string.Join(",", AllTables.Select(t => "'" + t + "'")) + ");", cs, false);
                // Every table in AllTables must be present. A partial set counts as missing, and
                // the whole create script runs.
                exists = present == AllTables.Length.ToString(CultureInfo.InvariantCulture);
            }
            catch { }

            // In view-only mode nothing is created. Missing tables then leave the connection not
            // ready, and the method returns false.
            if (!exists && !PelbeVanDb.IsViewOnlyMode)
            {
                try
                {
                    await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                    await conn.OpenAsync();
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = CreateTablesSql;
                    await cmd.ExecuteNonQueryAsync();
                    // This is set only when the script ran without throwing. On failure the error
                    // is logged, false is returned, and the next call tries again. No five-minute
                    // miss is recorded on this path.
                    exists = true;
                }
                catch (Exception ex) { MessageBox2.GetService().Debug("transport tables: " + ex.Message, "Transport"); }
            }

            // The order is counters, then collation, then late columns, all before the ready flag.
            // Each of these methods logs and swallows its own errors, so the connection is marked
            // ready even when one of them failed.
            if (exists)
            {
                // Counter columns on the invoiceno row: added if missing, never recreated.
                await EnsureCounterColumnsAsync(cs);
                // Every table gets the same character set and collation.
                await EnsureCollationAsync(cs);
                // Columns added after a table was first filed go on as columns, never by
                // recreating a table that holds saved data.
                await EnsureLateColumnsAsync(cs);
                _absentUntil.TryRemove(cs, out _);
                _ready[cs] = true;
                // Files that were kept in the database are moved out of it.
                if (cs.Length == 0) _ = Task.Run(() => PelbeVanTransportDriver.MoveFilesOutOfDatabaseAsync(true));
            }
            return exists;
        }

        private static async Task EnsureCollationAsync(string cs)
        {
            if (PelbeVanDb.IsViewOnlyMode) return;
            try
            {
                var stale = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() " +
                    "AND TABLE_NAME IN (" + string.Join(",", AllTables.Select(t => "'" + t + "'")) + ") " +
                    "AND TABLE_COLLATION <> 'utf8mb3_unicode_ci';",
                    r => S(r, "TABLE_NAME"), cs) ?? new List<string>();
                // The catch is outside the loop, so a failed ALTER ends it. Tables after that one
                // keep their old collation until a later run of this method.
                foreach (var t in stale)
                {
                    await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                    await conn.OpenAsync();
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = "ALTER TABLE `" + t + "` CONVERT TO CHARACTER SET utf8mb3 COLLATE utf8mb3_unicode_ci;";
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("transport collation: " + ex.Message, "Transport"); }
        }

        private static async Task EnsureLateColumnsAsync(string cs)
        {
            if (PelbeVanDb.IsViewOnlyMode) return;
            try
            {
                // Column names repeat across tables, so the pair table.column is compared.
                var have = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT CONCAT(TABLE_NAME, '.', COLUMN_NAME) AS c FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() " +
                    "AND TABLE_NAME IN (" + string.Join(",", LateColumns.Select(c => "'" + c.Table + "'").Distinct()) + ") " +
                    "AND COLUMN_NAME IN (" + string.Join(",", LateColumns.Select(c => "'" + c.Name + "'").Distinct()) + ");",
                    r => S(r, "c"), cs);
                // Names in INFORMATION_SCHEMA may differ in case from the list, so the comparison
                // ignores case.
                var present = new HashSet<string>(have ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                // Missing columns are grouped by table so each table gets one ALTER. For example,
                // two missing columns a and b on one table give "ALTER TABLE `t` ADD COLUMN `a`
                // ..., ADD COLUMN `b` ...;".
                foreach (var t in LateColumns.Where(c => !present.Contains(c.Table + "." + c.Name)).GroupBy(c => c.Table))
                {
                    await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                    await conn.OpenAsync();
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = "ALTER TABLE `" + t.Key + "` "
                        + string.Join(", ", t.Select(c => "ADD COLUMN `" + c.Name + "` " + c.Definition)) + ";";
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("transport columns: " + ex.Message, "Transport"); }
        }

        /// <summary>Adds the trip and settlement counter columns to the invoiceno table of the
        /// given connection when they are missing.</summary>
        public static async Task EnsureCounterColumnsAsync(string cs = "")
        {
            // The flag is set only once both columns are known to exist. A partial result is
            // checked again on the next call.
            if (_countersReady.TryGetValue(cs, out var counters) && counters) return;
            var all = true;
            foreach (var col in new[] { TripCounter, "transportsettle" })
            {
                try
                {
                    var has = await PelbeVanDb.MySQLStringAsync(
                        "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND COLUMN_NAME = '" + col + "';",
                        cs, false) == "1";
                    if (!has && !PelbeVanDb.IsViewOnlyMode)
                    {
                        await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                        await conn.OpenAsync();
                        await using var cmd = conn.CreateCommand();
                        // Existing invoiceno rows take the default 100000 as their starting
                        // counter.
                        cmd.CommandText = "ALTER TABLE `invoiceno` ADD COLUMN `" + col + "` INT NOT NULL DEFAULT 100000;";
                        await cmd.ExecuteNonQueryAsync();
                        has = true;
                    }
                    // In view-only mode a missing column cannot be added, so it stays unflagged
                    // and is checked again next time.
                    if (!has) all = false;                          // a missed column retries on the next call
                }
                catch (Exception ex) { all = false; MessageBox2.GetService().Debug("invoiceno." + col + ": " + ex.Message, "Transport"); }
            }
            if (all) _countersReady[cs] = true;
        }

        /// <summary>Adds an index on the expence table's date column when it is missing.</summary>
        public static async Task EnsureExpenseDateIndexAsync(string cs = "")
        {
            try
            {
                var has = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'expence' AND INDEX_NAME = 'idx_expence_date';",
                    cs, false) != "0";
                if (has || PelbeVanDb.IsViewOnlyMode) return;
                await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                await conn.OpenAsync();
                await using var cmd = conn.CreateCommand();
                cmd.CommandTimeout = 0;                 // no timeout: the table may be large
                cmd.CommandText = "ALTER TABLE `expence` ADD INDEX `idx_expence_date` (`Date`);";
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("expence date index: " + ex.Message, "Transport"); }
        }

        // ---------------------------------------------------------------------------
        //  Conversions the page and the accounts report share
        // ---------------------------------------------------------------------------

        internal static string Cut(string s, int max)
            => (s ?? "").Trim() is var t && t.Length > max ? t[..max] : t;

        /// <summary>Empty-proof DECIMAL reads: an unused column comes back DBNull.</summary>
        internal static double D(object? v)
            => v is null or DBNull ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);

        internal static string S(MySqlDataReader r, string col)
            => PelbeVanDb.SafeStr(r, col);

        /// <summary>
        /// Up to three decimals are kept, with trailing zeros dropped. For example, 2.5000 gives
        /// "2.5" and 1.23456 gives "1.235".
        /// </summary>
        internal static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>Whether a sales table exists, cached per connection.</summary>
        internal static async Task<bool> HasSalesTableAsync(string cs)
        {
            if (_hasSales.TryGetValue(cs, out var has)) return has;
            has = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales';",
                cs, false) == "1";
            // Both answers are cached, unlike the outlet check below. A sales table created later
            // is not seen by this connection's cache.
            _hasSales[cs] = has;
            return has;
        }

        /// <summary>SQL that is true when a trip's billed invoice number still belongs to a
        /// live invoice in sales_items (and, when <paramref name="hasSales"/>, in sales), and
        /// false once those rows are disabled.</summary>
        internal static string LiveBilledSql(string alias, bool hasSales)
        {
            static string One(string t, string a) =>
                $"EXISTS (SELECT 1 FROM `{t}` s WHERE s.`InvoiceNo` = {a}.`billed_invoice` AND COALESCE(s.`BillStatus`,'') <> 'Disable')";
            // sales_items first always; sales only when it exists
            return $"({alias}.`billed_invoice` <> '' AND ({One("sales_items", alias)}{(hasSales ? " OR " + One("sales", alias) : "")}))";
        }
        /// <summary>A branch filter on <paramref name="column"/>, or a blank when the trip table
        /// has no outlet column. <paramref name="report"/> picks the report scope. Presence of
        /// the column is cached per connection once found.</summary>
        internal static async Task<string> OutletAndAsync(string column, bool report, string cs)
        {
            if (!_hasOutlet.TryGetValue(cs, out var has))
            {
                has = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'transport_trip' AND COLUMN_NAME = 'outlet_id';",
                    cs, false) == "1";
                // Only a found column is cached. A missing one is asked about on every call, so it
                // is picked up as soon as it is added.
                if (has) _hasOutlet[cs] = true;
            }
            // A single space is returned so that string concatenation into the surrounding SQL
            // stays well-formed.
            if (!has) return " ";                              // no outlet column: no filter
            return report ? PelbeVanBranchScope.ReportAnd(column) : PelbeVanBranchScope.And(column);
        }

        // ---------------------------------------------------------------------------
        //  Settings — one JSON document in pelbevan_pref
        // ---------------------------------------------------------------------------

        /// <summary>Error string when <paramref name="date"/> falls on or before the day the books
        /// are locked up to. Empty when there is nothing to block or the books are open. Times do
        /// not participate: the lock is a calendar day.</summary>
        internal static async Task<string> PeriodLockErrorAsync(DateTime date, string what, string cs)
        {
            try
            {
                var lockDate = await PelbeVanPeriodLock.GetAsync(cs);
                // Only the calendar day is compared. With the lock on 31-03, a date of 31-03 at
                // 23:00 is blocked and 01-04 is allowed.
                if (lockDate.HasValue && date.Date <= lockDate.Value.Date)
                    return $"The books are locked up to {lockDate.Value:dd-MM-yyyy}: a {what} dated {date:dd-MM-yyyy} cannot be saved or changed.";
            }
            catch { }
            // If the lock cannot be read, nothing is blocked.
            return "";
        }

        public static async Task<TransportSettings> LoadSettingsAsync(string cs = "")
            => (await LoadSettingsCoreAsync(cs)).S;

        private static async Task<(TransportSettings S, bool Ok)> LoadSettingsCoreAsync(string cs)
        {
            var s = new TransportSettings();
            var ok = true;
            try
            {
                // Newest row by id.
                var json = (await PelbeVanDb.MySQLStreamAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = @m ORDER BY `id` DESC LIMIT 1;",
                    r => S(r, "moredetails"), cs, _ => ok = false,
                    new Dictionary<string, object?> { ["@m"] = SettingsMode })).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(json))
                    s = JsonConvert.DeserializeObject<TransportSettings>(json) ?? new TransportSettings();
            }
            catch { s = new TransportSettings(); ok = false; }
            // Normalize runs on stored, empty and unreadable settings alike. A row that does not
            // deserialize falls back to defaults.
            s.Normalize();
            // Only the default connection updates the shown distance unit.
            if (cs.Length == 0) ShownDistanceUnit = s.DistanceUnit;
            return (s, ok);
        }

        public static async Task<string> SaveSettingsAsync(TransportSettings s, string cs = "")
        {
            // Normalize runs first so that the checks below see the same values that are written.
            s.Normalize();
            // Count units carry no factor, so they are exempt from this check.
            if (s.Units.Any(u => u.Kind != "Count" && u.Factor <= 0))
                return "Every weight and volume unit needs a factor above zero.";
            var dupCat = s.ExpenseCategories.GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (dupCat is not null) return "Two expense categories are called \"" + dupCat.Key + "\".";
            // All() is true on an empty list, so saving with no categories at all is refused with
            // this message too.
            if (s.ExpenseCategories.All(c => c.Hidden)) return "Keep at least one expense category shown.";
            // Defaults are written out, so zero and false values are stored explicitly in the
            // JSON.
            var json = JsonConvert.SerializeObject(s, new JsonSerializerSettings { DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Include });
            var p = new Dictionary<string, object?> { ["@m"] = SettingsMode, ["@j"] = json };
            var has = await PelbeVanDb.MySQLStringAsync(
                "SELECT `id` FROM `pelbevan_pref` WHERE `mode` = @m ORDER BY `id` DESC LIMIT 1;", p, cs);
            // UPDATE matches by mode, so every row of this mode gets the new JSON, not only the
            // newest.
            var ok = string.IsNullOrEmpty(has)
                ? await PelbeVanDb.MySQLWorkAsync("INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) VALUES (@m, @j);", p, "", cs)
                : await PelbeVanDb.MySQLWorkAsync("UPDATE `pelbevan_pref` SET `moredetails` = @j WHERE `mode` = @m;", p, "", cs);
            return ok ? "" : "The transport settings could not be saved.";
        }

        /// <summary>Add a permit type from the vehicle card and save it: a card that asks for a
        /// type must be able to add the one it needs — no dead ends.</summary>
        public static async Task<string> AddPermitTypeAsync(string type, string cs = "")
        {
            type = Cut((type ?? "").Trim(), 40);
            if (type.Length == 0) return "Type the permit type.";
            var (s, ok) = await LoadSettingsCoreAsync(cs);
            if (!ok) return "The transport settings could not be read.";
            // An existing name, compared without case, returns success without saving.
            if (s.PermitTypes.Any(t => t.Equals(type, StringComparison.OrdinalIgnoreCase))) return "";
            s.PermitTypes.Add(type);
            return await SaveSettingsAsync(s, cs);
        }

        /// <summary>Add a quarry or lease from the Dues panel and save it (same rule).</summary>
        public static async Task<string> AddQuarryAsync(string name, string cs = "")
        {
            name = Cut((name ?? "").Trim(), 200);
            if (name.Length == 0) return "Type the quarry or lease.";
            var (s, ok) = await LoadSettingsCoreAsync(cs);
            if (!ok) return "The transport settings could not be read.";
            if (s.Quarries.Any(t => t.Equals(name, StringComparison.OrdinalIgnoreCase))) return "";
            s.Quarries.Add(name);
            return await SaveSettingsAsync(s, cs);
        }

        /// <summary>Add a vehicle type to the settings list and save it: the dropdown on the vehicle
        /// card must never be a dead end — a type that is not there is added, not refused. No-op on
        /// an existing name.</summary>
        public static async Task<string> AddVehicleTypeAsync(string type, string cs = "")
        {
            type = Cut(type, 40);
            if (type.Length == 0) return "Type the vehicle type.";
            var (s, ok) = await LoadSettingsCoreAsync(cs);
            if (!ok) return "The transport settings could not be read.";
            if (s.VehicleTypes.Any(t => t.Equals(type, StringComparison.OrdinalIgnoreCase))) return "";
            s.VehicleTypes.Add(type);
            return await SaveSettingsAsync(s, cs);
        }

        // ---------------------------------------------------------------------------
        //  Expense ↔ books links — created on first use, settings updated to match
        // ---------------------------------------------------------------------------

        /// <summary>The ledger an expense category posts to. When the category has no ledger or
        /// its ledger no longer exists, one is made and remembered in the settings.</summary>
        public static async Task<string> CategoryLedgerAsync(string category, IPelbeVanNumberSource numbers, string cs = "")
        {
            var (s, ok) = await LoadSettingsCoreAsync(cs);
            var def = s.FindCategory(category);
            // A disabled ledger counts as missing, so a new one is made.
            if (def is not null && def.LedgerId.Length > 0 && await LedgerExistsAsync(def.LedgerId, cs))
                return def.LedgerId;
            var (name, group, head) = TransportExpenseCategory.DefaultLedger(category, def?.Name ?? category);
            var id = await PelbeVanBooks.EnsureLedgerAsync(name, group, head, numbers, cs);
            // An unknown category still gets a ledger, but nothing is remembered for it.
            if (def is not null) { def.LedgerId = id; if (ok) await SaveSettingsAsync(s, cs); }
            return id;
        }

        /// <summary>The Vehicle Hire Charges ledger, created on first use and remembered in the settings.</summary>
        public static async Task<string> HireChargesLedgerAsync(IPelbeVanNumberSource numbers, string cs = "")
        {
            var (s, ok) = await LoadSettingsCoreAsync(cs);
            if (!string.IsNullOrWhiteSpace(s.HireChargesLedgerId) && await LedgerExistsAsync(s.HireChargesLedgerId, cs)) return s.HireChargesLedgerId;
            var id = await PelbeVanBooks.EnsureLedgerAsync("Vehicle Hire Charges", 16, 170, numbers, cs);
            s.HireChargesLedgerId = id;
            if (ok) await SaveSettingsAsync(s, cs);
            return s.HireChargesLedgerId;
        }

        private static async Task<bool> LedgerExistsAsync(string id, string cs)
            => await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `accounts` WHERE `id` = @id AND `status` <> 'Disable' LIMIT 1;",
                new Dictionary<string, object?> { ["@id"] = id }, cs) == "1";

        /// <summary>The ledgers the expense page may point a category at: every active account
        /// in groups 13 to 17, by name.</summary>
        public static async Task<List<TransportPick>> ExpenseLedgersAsync(string cs = "")
            => await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `AccountName` FROM `accounts` WHERE `status` <> 'Disable' AND `Group` IN (13,14,15,16,17) ORDER BY `AccountName`;",
                r => new TransportPick(S(r, "id"), S(r, "AccountName"), ""), cs) ?? new List<TransportPick>();

        // ---------------------------------------------------------------------------
        //  Conversions (tonnage ↔ cubic metre) — what a lorry note is printed in
        // ---------------------------------------------------------------------------

        /// <summary>The unit names for the pickers: the units the products use plus every unit in
        /// the settings, sorted without regard to case.</summary>
        public static async Task<List<string>> UnitNamesAsync(TransportSettings s, string cs = "")
        {
            var list = new List<string>();
            try
            {
                list = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT DISTINCT `Quntityin` FROM `quntityin` WHERE COALESCE(`Quntityin`,'') <> '' ORDER BY 1;",
                    r => S(r, "Quntityin"), cs) ?? new List<string>();
            }
            catch { }
            foreach (var u in s.Units)
                if (!list.Contains(u.Name, StringComparer.OrdinalIgnoreCase)) list.Add(u.Name);
            return list.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>A line's quantity in the <paramref name="target"/> unit, or null when there
        /// is no honest number: the same unit first; then the item's measured rates per base
        /// unit; then the factors of two units of one kind; then the line's own weight or
        /// volume; then the item's density.</summary>
        public static double? ConvertQty(TransportTripItem line, string target, TransportItemFacts? facts, TransportSettings s)
        {
            if (string.IsNullOrWhiteSpace(target)) return null;
            var from = (line.Unit ?? "").Trim();
            if (from.Equals(target.Trim(), StringComparison.OrdinalIgnoreCase)) return line.Qty;
            // Per base unit: any measured rule exchanges directly.
            if (facts is not null && facts.UnitToBase.TryGetValue(from, out var fromB)
                && facts.UnitToBase.TryGetValue(target.Trim(), out var toB) && toB > 0)
                return Math.Round(line.Qty * fromB / toB, 4);
            var tu = s.FindUnit(target);
            var fu = s.FindUnit(from);
            // This step needs units of one kind. Count units never convert here. Factors are
            // kilograms or cubic metres per unit, so 2 of a unit with factor 1000 is 2000 of a
            // unit with factor 1.
            if (tu is not null && fu is not null && tu.Kind == fu.Kind && tu.Kind != "Count" && tu.Factor > 0)
                return Math.Round(line.Qty * fu.Factor / tu.Factor, 4);
            // The line's stored weight wins over density. For example, 12500 kg in a unit with
            // factor 1000 gives 12.5.
            if (tu?.Kind == "Weight" && line.WeightKg > 0) return Math.Round(line.WeightKg / tu.Factor, 4);
            if (tu?.Kind == "Volume" && line.VolumeM3 > 0) return Math.Round(line.VolumeM3 / tu.Factor, 4);
            var density = s.DensityOf(line.ItemName);
            if (density > 0 && tu is not null && tu.Factor > 0)
            {
                if (tu.Kind == "Weight")
                {
                    // Density is multiplied by 1000 to give kilograms per cubic metre. For
                    // example, 10 m3 at density 1.6 is 16000 kg, which is 16 in a unit with factor
                    // 1000.
                    var v = line.VolumeM3 > 0 ? line.VolumeM3 : (fu is not null && fu.Kind == "Volume" ? line.Qty * fu.Factor : 0);
                    if (v > 0) return Math.Round(v * density * 1000 / tu.Factor, 4);
                }
                if (tu.Kind == "Volume")
                {
                    var kg = line.WeightKg > 0 ? line.WeightKg : (fu is not null && fu.Kind == "Weight" ? line.Qty * fu.Factor : 0);
                    // This is the reverse of the weight case: 16000 kg / 1000 / 1.6 gives 10 m3,
                    // which is then divided by the target unit's factor.
                    if (kg > 0) return Math.Round(kg / 1000 / density / tu.Factor, 4);
                }
            }
            // A Count target, or a unit found neither in facts nor in settings, ends here with
            // null rather than a guessed number.
            return null;
        }

        /// <summary>Default weight and volume of a line: the item's measured rates per base unit
        /// first, then the factor a weight or volume unit itself carries. Pure.</summary>
        public static (double WeightKg, double VolumeM3) DefaultWeightVolume(TransportTripItem line, TransportItemFacts? facts, TransportSettings s)
        {
            double w = 0, v = 0;
            // Measured per base unit.
            if (facts is not null && facts.UnitToBase.TryGetValue((line.Unit ?? "").Trim(), out var factor))
            {
                w = line.Qty * factor * facts.KgPerBase;
                v = line.Qty * factor * facts.M3PerBase;
            }
            var unit = s.FindUnit(line.Unit);
            // The unit's own factor is used only when the measured rates gave nothing. For
            // example, 2 of a unit with factor 1000 gives 2000 kg. A Count unit with no facts
            // gives (0, 0).
            if (w <= 0 && unit?.Kind == "Weight") w = line.Qty * unit.Factor;
            if (v <= 0 && unit?.Kind == "Volume") v = line.Qty * unit.Factor;
            // Weight keeps three decimals and volume keeps four.
            return (Math.Round(w, 3), Math.Round(v, 4));
        }

        // ---------------------------------------------------------------------------
        //  Native lookups and saves
        // ---------------------------------------------------------------------------

        /// <summary>Services for the combo: active items of the service and outside-service kinds,
        /// by name, with their selling price.</summary>
        public static async Task<List<TransportPick>> ServicesAsync(string cs = "")
            => await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `UID`, `Name`, `SellingPrice` FROM `items` WHERE `porc` IN ('service','OutsideService') AND COALESCE(`v`,'') <> 'dis' ORDER BY `Name`;",
                r => new TransportPick(S(r, "UID"), S(r, "Name"), N(D(r["SellingPrice"]))), cs) ?? new List<TransportPick>();

        /// <summary>One service's facts, by UID. Null when the UID is empty or no longer exists.</summary>
        public static async Task<TransportService?> GetServiceAsync(string uid, string cs = "")
        {
            if (string.IsNullOrWhiteSpace(uid)) return null;
            const string sql =
                "SELECT `UID`, `Name`, `SellingPrice`, `VAT`, `i`, `Quantityin`, `v` FROM `items` WHERE `UID` = @u LIMIT 1;";
            Func<MySqlDataReader, TransportService> map = r => new TransportService(
                S(r, "UID"), S(r, "Name"), D(r["SellingPrice"]), D(r["VAT"]),
                S(r, "i").Contains("sp", StringComparison.OrdinalIgnoreCase), S(r, "Quantityin"), S(r, "v") == "dis");
            var rows = await PelbeVanDb.MySQLSelectTAsync(sql, map, cs, new Dictionary<string, object?> { ["@u"] = uid });
            return rows?.FirstOrDefault();
        }

    }
}

using System.Globalization;

namespace ZendeRix.cs;

/// <summary>
/// Mineral / transport permits and the royalty they carry. A permit allows so much of a material to be carried — volume or weight,
/// in the unit the permit was issued in — between two dates. Every trip the material is carried on counts against it (<c>transport_trip.permit_no</c>),
/// and the permit carries the royalty and the DMF (District Mineral Foundation), so the levy can be turned into a voucher when a new permit is saved.
/// </summary>
public static class PelbeVanTransportPermits
{
    /// <summary>
    /// Must match the name used in CreateTableSql, ListAsync and SaveAsync, which all build their
    /// SQL from this constant.
    /// </summary>
    public const string Table = "transport_permit";

    /// <summary>The ledger the royalty voucher posts to.</summary>
    public const string RoyaltyLedgerName = "Royalty and DMF";

    /// <summary>
    /// permit_no is unique, so one permit number can be stored only once. A NULL valid_to means the
    /// permit has no end date.
    /// </summary>
    public const string CreateTableSql =
        "CREATE TABLE IF NOT EXISTS `" + Table + "` (" +
        "  `id` int NOT NULL AUTO_INCREMENT," +
        "  `permit_no` varchar(60) NOT NULL," +
        "  `permit_type` varchar(40) NOT NULL DEFAULT ''," +
        "  `source` varchar(150) NOT NULL DEFAULT ''," +
        "  `material` varchar(200) NOT NULL DEFAULT ''," +
        "  `unit` varchar(20) NOT NULL DEFAULT 'MT'," +
        "  `qty_allowed` double NOT NULL DEFAULT 0," +
        "  `valid_from` date NOT NULL," +
        "  `valid_to` date NULL," +
        "  `royalty_rate` double NOT NULL DEFAULT 0," +
        "  `dmf_pct` double NOT NULL DEFAULT 0," +
        "  `jvno` varchar(45) NOT NULL DEFAULT ''," +
        "  `notes` varchar(300) NOT NULL DEFAULT ''," +
        "  `status` varchar(12) NOT NULL DEFAULT 'Active'," +
        "  `moredetails` json NULL," +
        "  `outlet_id` int NOT NULL DEFAULT 1," +
        "  `created_by` int NULL," +
        "  `updated_by` int NULL," +
        "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
        "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
        "  PRIMARY KEY (`id`)," +
        "  UNIQUE KEY `uq_tp_no` (`permit_no`)," +
        "  KEY `idx_transport_permit_outlet` (`outlet_id`, `valid_from`)" +
        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; ";

    /// <summary>
    /// A NULL valid_to maps to a null ValidTo, meaning open-ended. QtyUsed and Trips are not read
    /// here; FillUsageAsync sets them afterwards.
    /// </summary>
    private static TransportPermit Map(MySqlConnector.MySqlDataReader r) => new()
    {
        Id = Convert.ToInt64(r["id"], CultureInfo.InvariantCulture),
        PermitNo = PelbeVanDb.SafeStr(r, "permit_no"),
        PermitType = PelbeVanDb.SafeStr(r, "permit_type"),
        Source = PelbeVanDb.SafeStr(r, "source"),
        Material = PelbeVanDb.SafeStr(r, "material"),
        Unit = PelbeVanDb.SafeStr(r, "unit"),
        QtyAllowed = PelbeVanTransport.D(r["qty_allowed"]),
        ValidFrom = Convert.ToDateTime(r["valid_from"], CultureInfo.InvariantCulture),
        ValidTo = r["valid_to"] is DBNull ? null : Convert.ToDateTime(r["valid_to"], CultureInfo.InvariantCulture),
        RoyaltyRate = PelbeVanTransport.D(r["royalty_rate"]),
        DmfPct = PelbeVanTransport.D(r["dmf_pct"]),
        JvNo = PelbeVanDb.SafeStr(r, "jvno"),
        Notes = PelbeVanDb.SafeStr(r, "notes"),
        Status = PelbeVanDb.SafeStr(r, "status"),
    };

    /// <summary>Quantity of <paramref name="material"/> a trip carries, expressed in the permit's <paramref name="unit"/>. Null when a line's unit can't be converted there (no density to take a weight into a volume).</summary>
    public static double? TripQty(TransportTrip t, string unit, string material, TransportSettings s)
    {
        // When material is empty, every line on the trip counts. Otherwise names are compared
        // trimmed and case-insensitively.
        double total = 0;
        foreach (var i in t.Items.Where(i => material.Length == 0 || string.Equals(i.ItemName?.Trim(), material.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            // If any one matching line can't be converted, the whole trip returns null rather than
            // a partial total.
            var q = PelbeVanTransport.ConvertQty(WithDensity(i, s), unit, null, s);
            if (q is not { } v) return null;
            total += v;
        }
        // Rounded to 4 decimals, the same precision as QtyUsed.
        return Math.Round(total, 4);
    }

    /// <summary>The line's weight/volume, with the missing one worked out from the material's density when the quantity alone can't be converted to the permit's unit (a weight into a volume or the reverse).</summary>
    public static TransportTripItem WithDensity(TransportTripItem i, TransportSettings s)
    {
        // Works on a new item, so the caller's line is never changed. Only the fields listed here
        // are carried over.
        var copy = new TransportTripItem { Unit = i.Unit, Qty = i.Qty, WeightKg = i.WeightKg, VolumeM3 = i.VolumeM3, ItemName = i.ItemName, ItemUid = i.ItemUid };
        var dens = s.DensityOf(i.ItemName);
        if (dens <= 0) return copy;
        if (copy.WeightKg <= 0 && copy.VolumeM3 > 0) copy.WeightKg = Math.Round(copy.VolumeM3 * dens * 1000.0, 3);
        if (copy.VolumeM3 <= 0 && copy.WeightKg > 0) copy.VolumeM3 = Math.Round(copy.WeightKg / 1000.0 / dens, 4);
        // and from the quantity itself when it's a volume/weight unit
        var u = s.FindUnit(copy.Unit);
        if (copy.WeightKg <= 0 && u != null && u.Kind == "Volume") copy.WeightKg = Math.Round(copy.Qty * u.Factor * dens * 1000.0, 3);
        if (copy.VolumeM3 <= 0 && u != null && u.Kind == "Weight") copy.VolumeM3 = Math.Round(copy.Qty * u.Factor / 1000.0 / dens, 4);
        return copy;
    }

    /// <summary>
    /// An empty permitNo matches every permit. Closed permits are left out unless includeClosed is
    /// set. Results are newest first, ordered by valid_from and then id.
    /// </summary>
    public static async Task<List<TransportPermit>> ListAsync(bool includeClosed = false, string permitNo = "", string cs = "")
    {
        await PelbeVanTransport.EnsureTablesAsync(cs);
        var sql = "SELECT * FROM `" + Table + "` WHERE (@n = '' OR `permit_no` = @n)" + (includeClosed ? "" : " AND `status` = 'Active'")
            + await PelbeVanTransport.OutletAndAsync("`outlet_id`", false, cs) + " ORDER BY `valid_from` DESC, `id` DESC;";
        var list = await PelbeVanDb.MySQLSelectTAsync<TransportPermit>(sql, Map, cs, new Dictionary<string, object?> { ["@n"] = permitNo ?? "" })
                   ?? new List<TransportPermit>();
        // With no permits there is nothing to total, so the settings and trip queries are skipped.
        if (list.Count == 0) return list;
        await FillUsageAsync(list, cs);
        return list;
    }

    /// <summary>How much has been used against each permit, and how many trips carry it.</summary>
    private static async Task FillUsageAsync(List<TransportPermit> list, string cs)
    {
        var settings = await PelbeVanTransport.LoadSettingsAsync(cs);
        var trips = new List<PermitTrip>();
        // Blank numbers are dropped and duplicates removed case-insensitively. Numbers are queried
        // 200 at a time to keep each IN list bounded. Cancelled trips never count.
        foreach (var chunk in list.Select(p => p.PermitNo).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Chunk(200))
        {
            var prm = new Dictionary<string, object?>();
            var ph = new List<string>();
            for (var i = 0; i < chunk.Length; i++) { ph.Add("@p" + i); prm["@p" + i] = chunk[i]; }
            trips.AddRange(await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `trip_no`, `permit_no` FROM `transport_trip` WHERE `status` <> 'Cancelled' AND `permit_no` IN (" + string.Join(",", ph) + ");",
                r => new PermitTrip(PelbeVanDb.SafeStr(r, "trip_no"), PelbeVanDb.SafeStr(r, "permit_no")), cs, prm)
                ?? new List<PermitTrip>());
        }
        // Skips the line lookup when no trip references these permits.
        var lines = trips.Count == 0 ? new List<TransportTripItem>() : await PelbeVanTransport.LinesAsync(trips.Select(t => t.TripNo).ToList(), cs);
        // Both lookups ignore case, matching how permit and trip numbers are compared elsewhere.
        var linesBy = lines.GroupBy(l => l.Trip, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var tripsBy = trips.GroupBy(t => t.PermitNo, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        foreach (var p in list)
        {
            double used = 0;
            var n = 0;
            foreach (var t in tripsBy.GetValueOrDefault(p.PermitNo) ?? new List<PermitTrip>())
            {
                // A trip whose lines can't be converted adds 0 to QtyUsed but is still counted in
                // Trips.
                used += TripQty(new TransportTrip { TripNo = t.TripNo, Items = linesBy.GetValueOrDefault(t.TripNo) ?? new List<TransportTripItem>() }, p.Unit, p.Material, settings) ?? 0;
                n++;
            }
            p.QtyUsed = Math.Round(used, 4);
            p.Trips = n;
        }
    }

    private sealed record PermitTrip(string TripNo, string PermitNo);

    /// <summary>
    /// Passes includeClosed = true so CheckTripAsync can see a closed permit and report it. A blank
    /// number returns null without querying.
    /// </summary>
    public static async Task<TransportPermit?> GetAsync(string permitNo, string cs = "") =>
        string.IsNullOrWhiteSpace(permitNo) ? null : (await ListAsync(true, permitNo.Trim(), cs)).FirstOrDefault();

    /// <summary>Saves the permit. A brand-new permit with a royalty can post its opening voucher at once — pass the ledger it was paid from.</summary>
    public static async Task<string> SaveAsync(TransportPermit p, string paidFromId = "", IPelbeVanNumberSource? numbers = null, string cs = "")
    {
        await PelbeVanTransport.EnsureTablesAsync(cs);
        // Each check returns the first problem as a message. An empty string means the permit was
        // saved.
        p.PermitNo = (p.PermitNo ?? "").Trim();
        if (p.PermitNo.Length == 0) return "Enter the permit / transit pass number.";
        if (p.QtyAllowed <= 0) return "Enter the quantity the permit allows.";
        if (string.IsNullOrWhiteSpace(p.Unit)) return "Pick the permit's unit.";
        if (p.ValidTo is { } vt && vt.Date < p.ValidFrom.Date) return "The permit ends before it starts.";
        if (p.RoyaltyRate < 0 || p.DmfPct < 0) return "Royalty and DMF can't be negative.";
        var prm = new Dictionary<string, object?>
        {
            ["@id"] = p.Id, ["@no"] = PelbeVanTransport.Cut(p.PermitNo, 60), ["@ty"] = PelbeVanTransport.Cut(p.PermitType ?? "", 40),
            ["@src"] = PelbeVanTransport.Cut(p.Source ?? "", 150), ["@m"] = PelbeVanTransport.Cut((p.Material ?? "").Trim(), 200),
            ["@u"] = PelbeVanTransport.Cut(p.Unit.Trim(), 20), ["@qa"] = p.QtyAllowed,
            ["@vf"] = p.ValidFrom.Date, ["@vt"] = (object?)p.ValidTo?.Date ?? DBNull.Value,
            ["@rr"] = p.RoyaltyRate, ["@dmf"] = p.DmfPct,
            ["@n"] = PelbeVanTransport.Cut(p.Notes ?? "", 300), ["@st"] = p.Status == "Closed" ? "Closed" : "Active",
            ["@o"] = PelbeVanBranchScope.CurrentBranchId,
        };
        if (p.Id == 0)
        {
            // Gives a readable message before the unique key on permit_no rejects the insert.
            if (await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `" + Table + "` WHERE `permit_no` = @no LIMIT 1;", prm, cs) == "1")
                return "Permit " + p.PermitNo + " is already in the register.";
            if (!await PelbeVanDb.MySQLWorkAsync("INSERT INTO `" + Table + "` (`permit_no`,`permit_type`,`source`,`material`,`unit`,`qty_allowed`,`valid_from`,`valid_to`,`royalty_rate`,`dmf_pct`,`notes`,`status`,`outlet_id`) " +
                    "VALUES (@no,@ty,@src,@m,@u,@qa,@vf,@vt,@rr,@dmf,@n,@st,@o);", prm, "", cs))
                return "The permit could not be saved.";
            // The id is read back by permit_no, which the unique key makes unambiguous.
            p.Id = (long)PelbeVanTransport.D(await PelbeVanDb.MySQLStringAsync("SELECT `id` FROM `" + Table + "` WHERE `permit_no` = @no;", prm, cs));
            // pay the levy out now and write the voucher (Dr the Royalty and DMF ledger, Cr the ledger it was paid from)
            if (!string.IsNullOrWhiteSpace(paidFromId) && numbers != null && p.RoyaltyTotal > 0)
            {
                // Reached only when inserting, never on update. The voucher is posted only if a
                // paid-from ledger and a number source are given and RoyaltyTotal is above 0.
                var ledger = await PelbeVanBooks.EnsureLedgerAsync(RoyaltyLedgerName, 16, 170, numbers, cs);
                var jv = await numbers.NextJournalNoAsync();
                var paidFrom = await PelbeVanBooks.LedgerNameAsync(paidFromId, cs);
                // The voucher is dated to ValidFrom, not the save date. Debit and credit are both
                // RoyaltyTotal, so it balances.
                var ok = await PelbeVanBooks.PostJournalAsync(jv, p.ValidFrom, "Royalty and DMF · permit " + p.PermitNo,
                    new[]
                    {
                        new JournalLine(ledger, RoyaltyLedgerName, p.RoyaltyTotal, 0, $"{p.PermitNo} · {p.QtyAllowed:0.###} {p.Unit} × {p.RoyaltyRate:0.##} + DMF {p.DmfPct:0.##}%", ""),
                        new JournalLine(paidFromId, paidFrom.Length > 0 ? paidFrom : paidFromId, 0, p.RoyaltyTotal, p.PermitNo + " · royalty paid", ""),
                    }, p.PermitNo, cs);
                // jvno is written only if posting succeeded. A failed post still leaves the permit
                // saved with an empty JvNo, and SaveAsync still returns "".
                if (ok) await PelbeVanDb.MySQLWorkAsync("UPDATE `" + Table + "` SET `jvno` = @jv WHERE `id` = @id;", new Dictionary<string, object?> { ["@jv"] = jv, ["@id"] = p.Id }, "", cs);
                p.JvNo = ok ? jv : "";
            }
        }
        else if (!await PelbeVanDb.MySQLWorkAsync("UPDATE `" + Table + "` SET `permit_no`=@no,`permit_type`=@ty,`source`=@src,`material`=@m,`unit`=@u,`qty_allowed`=@qa," +
                "`valid_from`=@vf,`valid_to`=@vt,`royalty_rate`=@rr,`dmf_pct`=@dmf,`notes`=@n,`status`=@st WHERE `id`=@id;", prm, "", cs))
            return "The permit could not be saved.";
        await PelbeVanItemHelper.InsertUserLogs(p.PermitNo, p.QtyAllowed, "Mineral permit", Table, "Permit", p.Id != 0, "", "", "", "");
        return "";
    }

    /// <summary>
    /// Whether <paramref name="t"/>'s permit (when it has one) still covers it. Empty when it does — or when there is no permit.
    /// A trip against a closed permit, past its valid-to date, or carrying more than is left on it is the warning.
    /// </summary>
    public static async Task<string> CheckTripAsync(TransportTrip t, string cs = "")
    {
        // A trip with no permit, or a database without the tables, gets no warning.
        if (string.IsNullOrWhiteSpace(t.PermitNo) || !await PelbeVanTransport.TablesExistAsync(cs)) return "";
        var p = await GetAsync(t.PermitNo, cs);
        // An unknown permit number is not a warning either.
        if (p == null) return "";
        if (p.Status != "Active") return "Permit " + p.PermitNo + " is closed.";
        if (p.IsExpiredOn(t.TripDate)) return $"Permit {p.PermitNo} expired on {p.ValidTo:dd-MM-yyyy}.";
        var settings = await PelbeVanTransport.LoadSettingsAsync(cs);
        // Lines that can't be converted count as 0 toward this trip.
        var mine = TripQty(t, p.Unit, p.Material, settings) ?? 0;
        var before = p.QtyUsed;   // QtyUsed includes this trip's saved copy, if any; it is taken out below
        // When editing a saved trip, its stored copy is already in QtyUsed and is removed here,
        // but only if it counted there: same permit and not cancelled. Example: allowed 100, used
        // 90 including this trip's saved 10, edited to 15. Then 80 + 15 = 95, so no warning.
        if (!string.IsNullOrEmpty(t.TripNo) && await PelbeVanTransport.GetTripAsync(t.TripNo, cs) is { } old
            && string.Equals(old.PermitNo, p.PermitNo, StringComparison.OrdinalIgnoreCase) && old.Status != "Cancelled")
            before -= TripQty(old, p.Unit, p.Material, settings) ?? 0;
        // The 0.0001 tolerance absorbs the 4-decimal rounding. Max keeps "left" from going
        // negative when the permit is already over.
        return before + mine > p.QtyAllowed + 0.0001
            ? $"Permit {p.PermitNo} has {Math.Max(0, p.QtyAllowed - before):0.###} {p.Unit} left; this trip carries {mine:0.###} {p.Unit}."
            : "";
    }
}

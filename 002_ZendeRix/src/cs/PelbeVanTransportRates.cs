/*
 * Stores customer transport rate cards in one MySQL table and picks the card a trip bills under.
 * Map turns each row into a card, parsing the charge overrides out of the moredetails JSON.
 * SaveAsync validates and normalises a card before inserting or updating it, and RetireAsync
 * clears its active flag. FindAsync loads the customer's active cards and the trip's vehicle type,
 * Best filters them through Matches and ranks the survivors, and Apply copies the winner's terms
 * onto the trip. ChargeFor lays a card's per-charge overrides over a charge type's defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.cs
{
    /// <summary>
    /// The maintained rate cards — one table (CREATE TABLE IF NOT EXISTS). A card is WHICH trips it
    /// fits (customer, optionally narrowed by site / loading / unloading / vehicle type / material)
    /// + HOW it's billed (a trip or a quantity + its units) + the rate, with a validity window, and
    /// — until it's retired.
    ///
    /// The match is the whole point: most specific card wins (Specificity), ties go to the latest
    /// ValidFrom, then the latest card.
    /// </summary>
    public static class PelbeVanTransportRates
    {
        /// <summary>
        /// The table name is concatenated into every statement below rather than passed as a
        /// parameter, so it must stay a plain identifier that is valid inside backticks.
        /// </summary>
        public const string Table = "transport_rate_card";

        /// <summary>
        /// An empty site, from_place, to_place, vehicle_type or material means "any" to Matches,
        /// and a NULL valid_to leaves the card open-ended; the customer index fits the per-customer
        /// filter and ordering that ListAsync uses.
        /// </summary>
        public const string CreateTableSql =
            "CREATE TABLE IF NOT EXISTS `" + Table + "` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `customer_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `customer_name` varchar(150) NOT NULL DEFAULT ''," +
            "  `site` varchar(150) NOT NULL DEFAULT ''," +
            "  `from_place` varchar(200) NOT NULL DEFAULT ''," +
            "  `to_place` varchar(200) NOT NULL DEFAULT ''," +
            "  `vehicle_type` varchar(40) NOT NULL DEFAULT ''," +
            "  `material` varchar(200) NOT NULL DEFAULT ''," +
            "  `basis` varchar(12) NOT NULL DEFAULT 'Trip'," +
            "  `unit` varchar(20) NOT NULL DEFAULT ''," +
            "  `rate` double NOT NULL DEFAULT 0," +
            "  `min_qty` double NOT NULL DEFAULT 0," +
            "  `min_amount` double NOT NULL DEFAULT 0," +
            "  `valid_from` date NOT NULL," +
            "  `valid_to` date NULL," +
            "  `notes` varchar(300) NOT NULL DEFAULT ''," +
            "  `active` tinyint NOT NULL DEFAULT 1," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `ix_trc_customer` (`customer_id`, `active`, `valid_from`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; ";

        // ===================== Read / write =====================

        static TransportRateCard Map(MySqlConnector.MySqlDataReader r)
        {
            // Basis goes through TransportBasis.Normalize on read as well as on save, and Active
            // is read as a number, so any nonzero tinyint counts as active.
            var m = new TransportRateCard
            {
                Id = Convert.ToInt64(r["id"], global::System.Globalization.CultureInfo.InvariantCulture),
                CustomerId = PelbeVanDb.SafeStr(r, "customer_id"),
                CustomerName = PelbeVanDb.SafeStr(r, "customer_name"),
                Site = PelbeVanDb.SafeStr(r, "site"),
                FromPlace = PelbeVanDb.SafeStr(r, "from_place"),
                ToPlace = PelbeVanDb.SafeStr(r, "to_place"),
                VehicleType = PelbeVanDb.SafeStr(r, "vehicle_type"),
                Material = PelbeVanDb.SafeStr(r, "material"),
                Basis = TransportBasis.Normalize(PelbeVanDb.SafeStr(r, "basis")),
                Unit = PelbeVanDb.SafeStr(r, "unit"),
                Rate = PelbeVanTransport.D(r["rate"]),
                MinQty = PelbeVanTransport.D(r["min_qty"]),
                MinAmount = PelbeVanTransport.D(r["min_amount"]),
                ValidFrom = Convert.ToDateTime(r["valid_from"], global::System.Globalization.CultureInfo.InvariantCulture),
                ValidTo = r["valid_to"] is DBNull ? null : Convert.ToDateTime(r["valid_to"], global::System.Globalization.CultureInfo.InvariantCulture),
                Notes = PelbeVanDb.SafeStr(r, "notes"),
                Active = PelbeVanTransport.D(r["active"]) != 0,
            };
            // Charges are parsed separately so that a bad JSON value costs only the overrides, not
            // the whole row.
            m.Charges = ChargesOf(PelbeVanDb.SafeStr(r, "moredetails"));
            return m;
        }

        static List<TransportChargeOverride> ChargesOf(string moredetails)
        {
            // A NULL or blank moredetails value means the card has no overrides.
            if (string.IsNullOrWhiteSpace(moredetails)) return new List<TransportChargeOverride>();
            try
            {
                // Expects an object holding a "Charges" array, which is the shape SaveAsync writes
                // with JSON_OBJECT or JSON_SET.
                var j = JObject.Parse(moredetails);
                // A missing "Charges" key, or a JSON null there, also yields an empty list rather
                // than null.
                return j["Charges"]?.ToObject<List<TransportChargeOverride>>() ?? new List<TransportChargeOverride>();
            }
            catch
            {
                // Any parse or conversion error is swallowed, so a malformed value silently drops
                // every override on the card.
                return new List<TransportChargeOverride>();
            }
        }

        /// <summary>What a charge costs UNDER this card — the card's own overrides (rate / free
        /// hours / owner's share) or, where the card says nothing, the type's.</summary>
        public static TransportChargeTypeDef ChargeFor(TransportChargeTypeDef type, TransportRateCard card)
        {
            // The override is found by a case-insensitive key match. With no card or no matching
            // key, every value comes from the type. For example, a type rate of 500 with an
            // override rate of 650 gives 650.
            var o = card == null ? null : card.Charges.FirstOrDefault(c => string.Equals(c.Key, type.Key, StringComparison.OrdinalIgnoreCase));
            // A new definition is built on each call, so the type passed in is left unchanged.
            return new TransportChargeTypeDef
            {
                Key = type.Key, Name = type.Name, Kind = type.Kind, PureAgent = type.PureAgent, Hidden = type.Hidden,
                Rate = o?.Rate ?? type.Rate,
                FreeHours = o?.FreeHours ?? type.FreeHours,
                OwnerSharePct = o?.OwnerSharePct ?? type.OwnerSharePct,
            };
        }

        public static async Task<TransportRateCard> GetAsync(long id, string cs = "")
        {
            // A non-positive id returns null without querying.
            if (id <= 0) return null;
            await PelbeVanTransport.EnsureTablesAsync(cs);
            var rows = await PelbeVanDb.MySQLSelectTAsync("SELECT * FROM `" + Table + "` WHERE `id` = @id LIMIT 1;",
                Map, cs, new Dictionary<string, object> { ["@id"] = id });
            // Guards against the helper returning null as well as an empty result.
            return rows?.FirstOrDefault();
        }

        public static async Task<List<TransportRateCard>> ListAsync(string customerId, bool includeInactive = false, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // A blank customer id lists every customer's cards, sorted by customer name first.
            var all = string.IsNullOrWhiteSpace(customerId);
            // The "1 = 1" lets the optional AND clause follow in either case. For example,
            // customer "C7" with inactive cards excluded gives WHERE `customer_id` = @c AND
            // `active` = 1 ORDER BY `active` DESC, `valid_from` DESC, `id` DESC.
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT * FROM `" + Table + "` WHERE " + (all ? "1 = 1" : "`customer_id` = @c") +
                (includeInactive ? "" : " AND `active` = 1") +
                " ORDER BY " + (all ? "`customer_name`, " : "") + "`active` DESC, `valid_from` DESC, `id` DESC;",
                Map, cs, new Dictionary<string, object> { ["@c"] = customerId ?? "" });
            return rows ?? new List<TransportRateCard>();
        }

        /// <summary>Empty when the card saved; else why the save was refused. A second card for the
        /// same trips isn't refused — the match decides which one a trip takes (the specific one).</summary>
        public static async Task<string> SaveAsync(TransportRateCard c, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // Checks run in order, and the first failure's message is returned. Basis, Unit,
            // MinQty and Charges on c may already have been changed when a later check refuses the
            // save.
            if (string.IsNullOrWhiteSpace(c.CustomerId)) return "Pick the customer.";
            c.Basis = TransportBasis.Normalize(c.Basis);
            if (c.Basis == "Quantity" && string.IsNullOrWhiteSpace(c.Unit))
                return "Pick the unit the rate is per (MT, Brass …).";
            // Only Quantity cards keep a unit, and Trip cards also lose any minimum quantity; any
            // other basis keeps its MinQty.
            if (c.Basis != "Quantity") c.Unit = "";
            if (c.Basis == "Trip") c.MinQty = 0;
            // Zero is refused as well as negatives.
            if (c.Rate <= 0) return "Enter the rate.";
            if (c.MinQty < 0 || c.MinAmount < 0) return "Minimums can't be negative.";
            // Only the date parts are compared, so a card that starts and ends on the same day is
            // accepted.
            if (c.ValidTo.HasValue && c.ValidTo.Value.Date < c.ValidFrom.Date) return "The card ends before it starts.";

            // Dedupe by key (last wins, so the editor's final answer is the one kept)
            c.Charges = (c.Charges ?? new List<TransportChargeOverride>())
                .Where(o => o != null && !string.IsNullOrWhiteSpace(o.Key))
                .GroupBy(o => o.Key.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .ToList();
            // Keys are trimmed after grouping, so the stored key matches the key used for
            // grouping. For example, " Halt " followed by "halt" collapses to one entry keyed
            // "halt".
            foreach (var o in c.Charges) o.Key = o.Key.Trim();
            if (c.Charges.Any(o => o.Rate < 0 || o.FreeHours < 0 || o.OwnerSharePct < 0))
                return "Charge rates, free hours and owner's shares can't be negative.";
            if (c.Charges.Any(o => o.OwnerSharePct > 100))
                return "An owner's share can't be more than 100%.";

            // The name is filled from the customer table only when blank; an unknown customer id
            // leaves it as "".
            if (string.IsNullOrWhiteSpace(c.CustomerName))
                c.CustomerName = await PelbeVanDb.MySQLStringAsync("SELECT `Name` FROM `customer` WHERE `id` = @c LIMIT 1;",
                    new Dictionary<string, object> { ["@c"] = c.CustomerId }, cs) ?? "";

            // Text fields are trimmed, then cut to the varchar widths in CreateTableSql. Dates
            // lose their time part, and an empty ValidTo is written as SQL NULL, which keeps the
            // card open-ended.
            var p = new Dictionary<string, object>
            {
                ["@id"] = c.Id, ["@c"] = c.CustomerId, ["@cn"] = PelbeVanTransport.Cut(c.CustomerName, 150),
                ["@s"] = PelbeVanTransport.Cut(Trimmed(c.Site), 150), ["@f"] = PelbeVanTransport.Cut(Trimmed(c.FromPlace), 200),
                ["@t"] = PelbeVanTransport.Cut(Trimmed(c.ToPlace), 200), ["@vt"] = PelbeVanTransport.Cut(Trimmed(c.VehicleType), 40),
                ["@m"] = PelbeVanTransport.Cut(Trimmed(c.Material), 200), ["@b"] = c.Basis, ["@u"] = PelbeVanTransport.Cut(Trimmed(c.Unit), 20),
                ["@r"] = c.Rate, ["@mq"] = c.MinQty, ["@ma"] = c.MinAmount,
                ["@vf"] = c.ValidFrom.Date, ["@vto"] = (object)c.ValidTo?.Date ?? DBNull.Value,
                ["@n"] = PelbeVanTransport.Cut(Trimmed(c.Notes), 300), ["@a"] = c.Active ? 1 : 0,
                ["@ch"] = JsonConvert.SerializeObject(c.Charges),
            };
            // Id 0 means a new card. INSERT wraps the charges in a fresh {"Charges": [...]}
            // object, while UPDATE uses JSON_SET so that other keys already stored in moredetails
            // survive. CAST keeps the array as JSON rather than a quoted string.
            bool ok = c.Id == 0
                ? await PelbeVanDb.MySQLWorkAsync("INSERT INTO `" + Table + "` (`customer_id`,`customer_name`,`site`,`from_place`,`to_place`,`vehicle_type`,`material`,`basis`,`unit`,`rate`,`min_qty`,`min_amount`,`valid_from`,`valid_to`,`notes`,`active`,`moredetails`) " +
                    "VALUES (@c,@cn,@s,@f,@t,@vt,@m,@b,@u,@r,@mq,@ma,@vf,@vto,@n,@a,JSON_OBJECT('Charges', CAST(@ch AS JSON)));", p, "", cs)
                : await PelbeVanDb.MySQLWorkAsync("UPDATE `" + Table + "` SET `customer_id`=@c,`customer_name`=@cn,`site`=@s,`from_place`=@f,`to_place`=@t,`vehicle_type`=@vt,`material`=@m,`basis`=@b,`unit`=@u,`rate`=@r,`min_qty`=@mq,`min_amount`=@ma,`valid_from`=@vf,`valid_to`=@vto,`notes`=@n,`active`=@a," +
                    "`moredetails`=JSON_SET(COALESCE(`moredetails`, JSON_OBJECT()), '$.Charges', CAST(@ch AS JSON)) WHERE `id`=@id;", p, "", cs);
            // A new card keeps Id 0 when the write fails.
            if (!ok) return "The rate card could not be saved.";
            // The new id is taken as the largest id stored for this customer and written back onto
            // c.
            if (c.Id == 0)
                c.Id = (long)PelbeVanTransport.D(await PelbeVanDb.MySQLStringAsync(
                    "SELECT MAX(`id`) FROM `" + Table + "` WHERE `customer_id` = @c;", p, cs));
            // Logs the customer name with " rate" and the card's rate.
            await PelbeVanItemHelper.InsertUserLogs(c.CustomerName + " rate", c.Rate, "Rate card", Table, "Rate card",
                c.Id != 0, "", "", "", "");
            // An empty string is the success signal that callers test for.
            return "";
        }

        /// <summary>Retires a card — a soft delete that clears its active flag.</summary>
        public static async Task<string> RetireAsync(long id, string cs = "")
        {
            // Only the active flag changes, so ListAsync with includeInactive still returns the
            // row.
            bool ok = await PelbeVanDb.MySQLWorkAsync("UPDATE `" + Table + "` SET `active` = 0 WHERE `id` = @id;",
                new Dictionary<string, object> { ["@id"] = id }, "", cs);
            return ok ? "" : "The rate card could not be retired.";
        }

        // ===================== Matching =====================

        static bool Same(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each rule below rejects the card; text comparisons are trimmed and case-insensitive, and
        /// an empty field on the card accepts any trip value.
        /// </summary>
        public static bool Matches(TransportRateCard c, TransportTrip t, string vehicleType)
        {
            if (!c.Active || !Same(c.CustomerId, t.CustomerId)) return false;
            // Both bounds are inclusive and compare dates only, so a trip late on the ValidTo day
            // still matches.
            if (t.TripDate.Date < c.ValidFrom.Date) return false;
            if (c.ValidTo.HasValue && t.TripDate.Date > c.ValidTo.Value.Date) return false;
            if (c.Site.Length > 0 && !Same(c.Site, t.ProjectSite)) return false;
            if (c.FromPlace.Length > 0 && !Same(c.FromPlace, t.LoadingLocation)) return false;
            if (c.ToPlace.Length > 0 && !Same(c.ToPlace, t.UnloadingLocation)) return false;
            if (c.VehicleType.Length > 0 && !Same(c.VehicleType, vehicleType)) return false;
            // Material matches when any item on the trip carries that name.
            if (c.Material.Length > 0 && !t.Items.Any(i => Same(i.ItemName, c.Material))) return false;
            return true;
        }

        /// <summary>The card a trip bills under — most specific fit, then the latest one in force.</summary>
        public static TransportRateCard Best(IEnumerable<TransportRateCard> cards, TransportTrip t, string vehicleType)
        {
            // With equal Specificity, the later ValidFrom wins, and with that equal too, the
            // higher Id wins. No matching card yields null.
            return cards.Where(c => Matches(c, t, vehicleType))
                .OrderByDescending(c => c.Specificity).ThenByDescending(c => c.ValidFrom).ThenByDescending(c => c.Id)
                .FirstOrDefault();
        }

        /// <summary>The card a trip would bill under (customer's cards, live ones), or null.</summary>
        public static async Task<TransportRateCard> FindAsync(TransportTrip t, string cs = "")
        {
            if (string.IsNullOrWhiteSpace(t.CustomerId)) return null;
            // Without a vehicle, or when it is not found, the type is "", so any card restricted
            // to a vehicle type cannot match.
            var v = string.IsNullOrEmpty(t.VehicleId) ? null : await PelbeVanTransport.GetVehicleAsync(t.VehicleId, cs);
            // Only active cards are loaded; Matches checks the active flag again anyway.
            return Best(await ListAsync(t.CustomerId, false, cs), t, v?.VehicleType ?? "");
        }

        /// <summary>Stamps the trip with the picked card's billing terms and the card's id.</summary>
        public static void Apply(TransportTrip t, TransportRateCard c)
        {
            // c must be non-null, and FindAsync can return null, so callers check before applying.
            // Charge overrides are not copied here; they are read through ChargeFor.
            t.BillingBasis = c.Basis;
            t.BillingUnit = c.Unit;
            t.Rate = c.Rate;
            t.MinQty = c.MinQty;
            t.MinAmount = c.MinAmount;
            t.RateCardId = c.Id;
        }

        /// <summary>
        /// Null-safe trim applied to the text fields before they are saved.
        /// </summary>
        internal static string Trimmed(string x) => (x ?? "").Trim();
    }
}

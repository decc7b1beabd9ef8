/*
 * Stores transport orders in the MySQL `transport_order` table, reads them back and attaches their
 * progress. Map builds each order from its columns through MapRow, then unpacks the routes and
 * sale terms from the `moredetails` JSON. ListAsync, GetAsync and ForPermitAsync pass the mapped
 * orders to FillProgressAsync, which tallies trips, delivered quantity and permit balance in one
 * batch. SaveAsync checks and normalizes an order, inserts a placeholder row when the order is
 * new, and then writes every field with one UPDATE. ListAsync, GetAsync, ForPermitAsync and
 * SaveAsync call EnsureTablesAsync before they touch the table.
 */
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>
    /// Transport orders - the work: this much of this material, for this customer, from here to there, on
    /// these days.
    /// </summary>
    public static class PelbeVanTransportOrders
    {
        public const string Table = "transport_order";
        /// <summary>
        /// Invariant culture, so number and date conversions of reader values do not depend on the
        /// server's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// `weekdays` holds seven characters, and SaveAsync only accepts a value with at least one
        /// '1'. `status` defaults to Active, the only status that ListAsync keeps when it excludes
        /// closed orders.
        /// </summary>
        public const string CreateTableSql =
"CREATE TABLE IF NOT EXISTS `transport_order` (" +
"  `id` int NOT NULL AUTO_INCREMENT," +
"  `customer_id` varchar(45) NOT NULL DEFAULT ''," +
"  `customer_name` varchar(150) NOT NULL DEFAULT ''," +
"  `site` varchar(150) NOT NULL DEFAULT ''," +
"  `from_place` varchar(200) NOT NULL DEFAULT ''," +
"  `to_place` varchar(200) NOT NULL DEFAULT ''," +
"  `material_uid` varchar(45) NOT NULL DEFAULT ''," +
"  `material_name` varchar(200) NOT NULL DEFAULT ''," +
"  `qty` double NOT NULL DEFAULT 0," +
"  `unit` varchar(20) NOT NULL DEFAULT ''," +
"  `loads_per_day` double NOT NULL DEFAULT 0," +
"  `start_date` date NOT NULL," +
"  `end_date` date NULL," +
"  `weekdays` varchar(7) NOT NULL DEFAULT '1111110'," +
"  `status` varchar(10) NOT NULL DEFAULT 'Active'," +
"  `notes` varchar(300) NOT NULL DEFAULT ''," +
"  `moredetails` json NULL," +
"  `outlet_id` int NOT NULL DEFAULT 0," +
"  `created_by` int NULL," +
"  `updated_by` int NULL," +
"  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
"  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
"  PRIMARY KEY (`id`)," +
"  KEY `ix_to_customer` (`customer_id`, `status`)," +
"  KEY `idx_transport_order_outlet` (`outlet_id`, `status`)" +
") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; ";

        /// <summary>
        /// Any exception while reading the JSON, including a bad `Sell` object after the routes
        /// were read, lands in the catch and resets Routes to an empty list. The from/to pair can
        /// then still supply one route.
        /// </summary>
        static TransportOrder Map(MySqlDataReader r)
        {
            TransportOrder o = MapRow(r);
            // `moredetails` carries the routes and the sale terms as JSON.
            try
            {
                string md = PelbeVanDb.SafeStr(r, "moredetails");
                // A blank column gives a null object. The `?[]` lookups below then skip routes and
                // sale terms, and the order keeps its defaults.
                JObject extras = md.Length > 0 ? JObject.Parse(md) : null;

                if (extras?["Routes"] is JArray arr)
                    o.Routes = arr.ToObject<List<TransportRoute>>() ?? new List<TransportRoute>();

                if (extras?["Sell"] is JObject sell)
                {
                    // A missing or null `On` casts to null, and `== true` turns that into false
                    // rather than throwing.
                    o.SellMaterial = (bool?)sell["On"] == true;
                    o.MaterialRate = (double?)sell["Rate"] ?? 0;
                }
            }
            catch { o.Routes = new List<TransportRoute>(); }

            // An order saved before routes existed only has the pair - lift it into one route.
            if (o.Routes.Count == 0 && (o.FromPlace.Length > 0 || o.ToPlace.Length > 0))
                o.Routes.Add(new TransportRoute { From = o.FromPlace, To = o.ToPlace });

            // For example, a row with no routes, from_place "Quarry" and to_place "" comes back
            // with the single route Quarry -> "".
            return o;
        }

        /// <summary>
        /// Reads the plain columns only; Map adds the JSON parts on top. A NULL `end_date` becomes
        /// a null EndDate, meaning the order has no end.
        /// </summary>
        static TransportOrder MapRow(MySqlDataReader r)
        {
            var o = new TransportOrder
            {
                Id = Convert.ToInt64(r["id"], Inv),
                CustomerId = PelbeVanDb.SafeStr(r, "customer_id"),
                CustomerName = PelbeVanDb.SafeStr(r, "customer_name"),
                Site = PelbeVanDb.SafeStr(r, "site"),
                FromPlace = PelbeVanDb.SafeStr(r, "from_place"),
                ToPlace = PelbeVanDb.SafeStr(r, "to_place"),
                MaterialUid = PelbeVanDb.SafeStr(r, "material_uid"),
                MaterialName = PelbeVanDb.SafeStr(r, "material_name"),
                Qty = PelbeVanTransport.D(r["qty"]),
                Unit = PelbeVanDb.SafeStr(r, "unit"),
                LoadsPerDay = PelbeVanTransport.D(r["loads_per_day"]),
                StartDate = Convert.ToDateTime(r["start_date"], Inv),
                EndDate = r["end_date"] is DBNull ? null : Convert.ToDateTime(r["end_date"], Inv),
                Weekdays = PelbeVanDb.SafeStr(r, "weekdays"),
                Status = PelbeVanDb.SafeStr(r, "status"),
                Notes = PelbeVanDb.SafeStr(r, "notes"),
                PlannedLoads = PelbeVanTransport.D(r["planned_loads"]),
                LoadQty = PelbeVanTransport.D(r["load_qty"]),
                PermitNo = PelbeVanDb.SafeStr(r, "permit_no"),
            };
            // The order returned here still has no progress figures; those come only from
            // FillProgressAsync.
            return o;
        }

        #region ---- orders ----
        /// <summary>
        /// Orders with their outcome: how much has been delivered against the order, in the order's own
        /// unit.
        /// </summary>
        public static async Task<List<TransportOrder>> ListAsync(bool includeClosed = true, string customerId = "", string cs = "")
        {
            // The table is ensured before the query, so the SELECT never runs against a missing
            // table.
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // `WHERE 1=1` lets each optional filter start with AND. `status = 'Active' DESC` sorts
            // active orders first, then the newest start date, then the newest id, and at most 500
            // rows come back. `@c` is always bound, even when the customer filter is left out.
            var orders = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT * FROM `transport_order` WHERE 1=1"
                + (includeClosed ? "" : " AND `status` = 'Active'")
                + (string.IsNullOrEmpty(customerId) ? "" : " AND `customer_id` = @c")
                + PelbeVanBranchScope.And("`outlet_id`")
                + " ORDER BY `status` = 'Active' DESC, `start_date` DESC, `id` DESC LIMIT 500;",
                Map, cs, new() { ["@c"] = customerId ?? "" }) ?? new List<TransportOrder>();
            // Progress is filled for the whole list at once, so the trip and facts searches run
            // once per call rather than once per order.
            await FillProgressAsync(orders, cs);
            return orders;
        }

        public static async Task<TransportOrder?> GetAsync(long id, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // A missing id gives an empty list, and FirstOrDefault turns that into null.
            var o = (await PelbeVanDb.MySQLSelectTAsync(
                "SELECT * FROM `transport_order` WHERE `id` = @id;", Map, cs,
                new() { ["@id"] = id }) ?? new List<TransportOrder>()).FirstOrDefault();
            // Progress is only computed when the order exists.
            if (o != null) await FillProgressAsync(new List<TransportOrder> { o }, cs);
            return o;
        }

        /// <summary>A short order number's record id - "TO-25" is id 25, no column needed to carry it.</summary>
        public static long IdOf(string? orderNo)
        {
            // Trimmed and upper-cased, so " to-25 " reads as 25.
            string s = (orderNo ?? "").Trim().ToUpperInvariant();
            // Gives 0 when the prefix is missing or the rest is not an integer: "TO-x" and "25"
            // both give 0.
            return s.StartsWith("TO-", StringComparison.Ordinal)
                && long.TryParse(s.Substring(3), NumberStyles.Integer, Inv, out long id) ? id : 0;
        }

        /// <summary>
        /// "How much work is done" for a list of orders, done once for the whole list: one trip search
        /// picks out every trip on the orders, one facts search covers every material those trips carry,
        /// and each order gets its own tally back, per route and against its permit.
        /// </summary>
        private static async Task FillProgressAsync(List<TransportOrder> orders, string cs)
        {
            // Returns at once on an empty list, before loading settings or searching trips.
            if (orders.Count == 0) return;
            TransportSettings s = await PelbeVanTransport.LoadSettingsAsync(cs);

            var parms = new Dictionary<string, object>();
            var markers = new List<string>();
            for (int i = 0; i < orders.Count; i++) { markers.Add("@o" + i); parms["@o" + i] = orders[i].OrderNo; }
            // One search fetches the trips of every order in the list; each order then filters
            // this shared list by its OrderNo.
            List<TransportTrip> trips = await PelbeVanTransport.SearchTripsByOrdersAsync(orders.Select(o => o.OrderNo).ToList(), cs);
            // Facts are requested only for distinct, non-empty item uids across all trips, so each
            // material is looked up once.
            Dictionary<string, TransportItemFacts> facts = await PelbeVanTransport.FactsForAsync(
                trips.SelectMany(t => t.Items).Select(i => i.ItemUid).Where(u => u.Length > 0).Distinct().ToList(), cs);

            foreach (TransportOrder o in orders)
            {
                List<TransportTrip> byOrder = trips.Where(t => t.OrderNo == o.OrderNo).ToList();
                // Each trip counts as at least one load. For trips with Loads 0, 3 and 2.5 the sum
                // is 1 + 3 + 2.5 = 6.5, and Math.Round rounds half to even, giving 6.
                o.LoadsDone = (int)Math.Round(byOrder.Sum(t => Math.Max(1, t.Loads)));
                // "Today" is DateTime.Today, the server's local date, compared against the date
                // part of TripDate.
                o.LoadsToday = (int)Math.Round(byOrder.Where(t => t.TripDate.Date == DateTime.Today)
                    .Sum(t => Math.Max(1, t.Loads)));

                // Delivered = what was loaded for this material, converted to the order's unit.
                double done = 0; int lost = 0;
                // An order without a material counts every item line on its trips; otherwise only
                // lines with the order's material uid count.
                foreach (TransportTripItem row in byOrder.SelectMany(t => t.Items)
                    .Where(i => o.MaterialUid.Length == 0 || i.ItemUid == o.MaterialUid))
                {
                    // ConvertQty gets the settings and the item's facts; a missing facts entry is
                    // passed as null. Any line it cannot express in the order's unit is counted in
                    // `lost` instead of the total.
                    double? q = PelbeVanTransport.ConvertQty(row, o.Unit, facts.GetValueOrDefault(row.ItemUid), s);
                    if (q != null) done += q.Value; else lost++;
                }

                // The order's own routes, each with how many of its loads ran on the route.
                foreach (TransportRoute rt in o.Routes)
                {
                    // Uses the same at-least-one-load rule as the order totals, limited to trips
                    // that the route's Matches accepts for their loading and unloading places.
                    List<TransportTrip> onRt = byOrder.Where(t => rt.Matches(t.LoadingLocation, t.UnloadingLocation)).ToList();
                    rt.LoadsDone = (int)Math.Round(onRt.Sum(t => Math.Max(1, t.Loads)));
                    rt.LoadsToday = (int)Math.Round(onRt.Where(t => t.TripDate.Date == DateTime.Today)
                        .Sum(t => Math.Max(1, t.Loads)));
                }

                o.Delivered = Math.Round(done, 3);
                // For example, with two lines that could not be converted and unit "t", the note
                // reads "2 line(s) not in t"; it is empty when every line converted.
                o.ConvertNote = lost > 0 ? lost + " line(s) not in " + o.Unit : "";
            }

            // The order's own permit: what is left on it.
            if (orders.Any(o => o.PermitNo.Length > 0))
            {
                // Distinct ignoring case, so "p-1" and "P-1" are looked up as one permit.
                var permitNames = orders.Select(o => o.PermitNo)
                    .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // With exactly one permit number, that number is passed as the list filter;
                // otherwise an empty filter is passed and matching happens in the dictionary
                // below. Grouping ignores case and keeps the first permit per number, so duplicate
                // numbers cannot break ToDictionary.
                Dictionary<string, TransportPermit> permits = (await PelbeVanTransportPermits.ListAsync(
                        true, permitNames.Count == 1 ? permitNames[0] : "", cs))
                    .GroupBy(p => p.PermitNo, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                foreach (TransportOrder o in orders.Where(o => o.PermitNo.Length > 0))
                {
                    TransportPermit? p = permits.GetValueOrDefault(o.PermitNo);
                    // For example, "permit P-1: 12.5 t left", where the balance shows at most
                    // three decimals.
                    o.PermitText = p == null ? "permit " + o.PermitNo + " not found"
                        : $"permit {p.PermitNo}: {p.Balance:0.###} {p.Unit} left";
                }
            }
        }

        #endregion

        #region ---- save ----
        /// <summary>
        /// Returns "" on success or a message for the user. Checks run in order and the first
        /// failure returns; earlier steps may already have changed the passed order.
        /// </summary>
        public static async Task<string> SaveAsync(TransportOrder o, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // The customer is checked before anything else, since CustomerName may later be looked
            // up by this id.
            if (string.IsNullOrWhiteSpace(o.CustomerId)) return "Pick the customer.";
            // The settings are loaded only when the site is blank.
            if (string.IsNullOrWhiteSpace(o.Site)) { 
                // Required only when the setting says so, and only when it is blank.
                if ((await PelbeVanTransport.LoadSettingsAsync(cs)).OrderSiteRequired)
                return "Pick the site: Transport settings make it required on orders.";
                }
            // Zero is allowed here; the check further down requires at least one of quantity,
            // planned loads or loads a day to be positive.
            if (o.Qty < 0 || o.LoadsPerDay < 0) return "Quantity and loads can't be negative.";
            if (o.PlannedLoads < 0 || o.LoadQty < 0) return "Planned loads and the quantity per load can't be negative.";

            // The routes: from -> to pairs, trimmed, blank ones dropped, none listed twice.
            var routes = (o.Routes ?? new()).Select(x => new TransportRoute
                {
                    From = (x.From ?? "").Trim(),
                    To = (x.To ?? "").Trim(),
                    Planned = x.Planned,
                })
                .Where(x => x.From.Length > 0 || x.To.Length > 0).ToList();
            // With no usable routes, a typed from/to pair becomes the single route, with 0 planned
            // loads.
            if (routes.Count == 0 && ((o.FromPlace ?? "").Trim().Length > 0 || (o.ToPlace ?? "").Trim().Length > 0))
                routes.Add(new TransportRoute { From = (o.FromPlace ?? "").Trim(), To = (o.ToPlace ?? "").Trim(), Planned = 0 });

            // The route limit is checked after blank routes are dropped, so only real routes
            // count.
            if (routes.Count > 30) return "At most 30 routes on an order.";
            if (o.SellMaterial && string.IsNullOrWhiteSpace(o.MaterialUid))
                return "Pick the material we sell on this order.";
            if (o.MaterialRate < 0) return "The material's price can't be negative.";
            if (routes.Any(x => x.Planned < 0)) return "A route's planned loads can't be negative.";
            if (routes.Any(x => x.From.Length > 200 || x.To.Length > 200)) return "A place name is too long (200 characters at most).";
            // Each route is compared with every earlier one, so a duplicate is reported at its
            // second occurrence.
            for (int i = 1; i < routes.Count; i++)
                if (routes.Take(i).Any(x => x.Matches(routes[i].From, routes[i].To)))
                    return "The route " + routes[i].Text + " is listed twice.";

            // The order's planned loads are the routes' own numbers - one figure to type, not two.
            if (routes.Any(x => x.Planned > 0))
                o.PlannedLoads = routes.Sum(x => Math.Round(x.Planned));

            // The cleaned routes replace the caller's list, so the order holds what is about to be
            // stored.
            o.Routes = routes;
            // The first route is also the order's own from/to pair.
            o.FromPlace = routes.FirstOrDefault()?.From ?? "";
            o.ToPlace = routes.FirstOrDefault()?.To ?? "";

            // This runs after the route plans have been summed, so planned loads entered only on
            // routes satisfy it.
            if (o.Qty <= 0 && o.LoadsPerDay <= 0 && o.PlannedLoads <= 0)
                return "Give the total quantity, the planned loads, or the loads a day (a standing schedule).";
            if (o.Qty > 0 && string.IsNullOrWhiteSpace(o.Unit)) return "Pick the unit the quantity is in.";
            if (o.EndDate.HasValue && o.EndDate.Value.Date < o.StartDate.Date) return "The order ends before it starts.";
            // Seven characters, matching the varchar(7) column, with at least one '1'.
            if (o.Weekdays == null || o.Weekdays.Length != 7 || !o.Weekdays.Contains('1'))
                return "Tick at least one working day.";

            // A blank name is filled from the `customer` table; no match stores an empty name.
            if (string.IsNullOrWhiteSpace(o.CustomerName))
                o.CustomerName = (await PelbeVanDb.MySQLStringAsync(
                    "SELECT `Name` FROM `customer` WHERE `id` = @c LIMIT 1;",
                    new() { ["@c"] = o.CustomerId }, cs)) ?? "";

            // The Cut lengths follow the column widths (150, 200, 20, 300). Any status other than
            // Closed or Cancelled is saved as Active.
            var parms = new Dictionary<string, object>
            {
                ["@id"] = o.Id, ["@c"] = o.CustomerId, ["@cn"] = PelbeVanTransport.Cut(o.CustomerName, 150),
                ["@s"] = PelbeVanTransport.Cut(TrimOrEmpty(o.Site), 150), ["@f"] = PelbeVanTransport.Cut(TrimOrEmpty(o.FromPlace), 200),
                ["@t"] = PelbeVanTransport.Cut(TrimOrEmpty(o.ToPlace), 200), ["@mu"] = TrimOrEmpty(o.MaterialUid),
                ["@mn"] = PelbeVanTransport.Cut(TrimOrEmpty(o.MaterialName), 200), ["@q"] = o.Qty,
                ["@u"] = PelbeVanTransport.Cut(TrimOrEmpty(o.Unit), 20), ["@l"] = o.LoadsPerDay,
                ["@sd"] = o.StartDate.Date,
                ["@ed"] = o.EndDate.HasValue ? o.EndDate.Value.Date : (object)DBNull.Value,
                ["@pl"] = o.PlannedLoads, ["@lq"] = o.LoadQty, ["@pm"] = PelbeVanTransport.Cut(TrimOrEmpty(o.PermitNo), 60),
                ["@st"] = o.Status == "Closed" || o.Status == "Cancelled" ? o.Status : "Active",
                ["@w"] = o.Weekdays, ["@n"] = PelbeVanTransport.Cut(TrimOrEmpty(o.Notes), 300),
                ["@rt"] = JsonConvert.SerializeObject(o.Routes), ["@sell"] = JsonConvert.SerializeObject(new { On = o.SellMaterial, Rate = o.MaterialRate })
            };
            // A new order first gets a row holding only `start_date`, the one NOT NULL column
            // without a default. The UPDATE below then writes every field, so new and existing
            // orders share one write path.
            if (o.Id == 0)
            {
                // The insert and LAST_INSERT_ID run as one command, and the returned text must
                // parse to a positive id.
                if (!long.TryParse(await PelbeVanDb.MySQLStringAsync(
                        "INSERT INTO `transport_order` (`start_date`) VALUES (@sd); SELECT LAST_INSERT_ID();",
                        parms, cs) ?? "", out long id) || id <= 0)
                    return "The order could not be saved.";
                // The new id is set on the order and in the parameters, so the UPDATE targets the
                // new row and the caller sees the id. It stays set even if the UPDATE below fails.
                o.Id = id;
                parms["@id"] = id;
            }
            // Routes and the sale terms live in the order's free-form details JSON; Map reads them back out.
            return await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `transport_order` SET `customer_id`=@c,`customer_name`=@cn,`site`=@s,`from_place`=@f,`to_place`=@t,`material_uid`=@mu,`material_name`=@mn,`qty`=@q,`unit`=@u,"
                    + "`loads_per_day`=@l,`planned_loads`=@pl,`load_qty`=@lq,`permit_no`=@pm,`start_date`=@sd,`end_date`=@ed,`weekdays`=@w,`status`=@st,`notes`=@n,"
                    + "`moredetails`=JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.Routes', CAST(@rt AS JSON), '$.Sell', CAST(@sell AS JSON)) WHERE `id` = @id;",
                    parms, "", cs)
                ? "" : "The order could not be saved.";
        }
        /// <summary>
        /// The loads behind an order or a permit number: the trips that carry it, newest first.
        /// </summary>
        public static async Task<List<TransportTripBrief>> TripsAsync(string of, string number, int limit = 50, string cs = "")
        {
            // The column name only ever comes from these two literals; any value other than
            // "permit" selects order_no.
            string col = of == "permit" ? "permit_no" : "order_no";
            // A blank number returns an empty list without querying.
            if (string.IsNullOrWhiteSpace(number)) return new List<TransportTripBrief>();
            // The limit is clamped into the SQL text: 0 becomes 1, and 1000 becomes 500.
            return await PelbeVanDb.MySQLSelectTAsync(
                $"SELECT `trip_no`, `trip_date`, `vehicle_no`, `customer_name`, `project_site`, `status`, `order_no` FROM `transport_trip` WHERE `{col}` = @n "
                + $"ORDER BY `trip_date` DESC, `id` DESC LIMIT {Math.Clamp(limit, 1, 500)};",
                r => new TransportTripBrief(PelbeVanDb.SafeStr(r, "trip_no"), Convert.ToDateTime(r["trip_date"], Inv),
                    PelbeVanDb.SafeStr(r, "vehicle_no"), PelbeVanDb.SafeStr(r, "customer_name"),
                    PelbeVanDb.SafeStr(r, "project_site"), PelbeVanDb.SafeStr(r, "status"), PelbeVanDb.SafeStr(r, "order_no")),
                cs, new() { ["@n"] = number.Trim() }) ?? new List<TransportTripBrief>();
        }

        /// <summary>
        /// Unlike ListAsync, there is no status filter and no row limit, so closed orders on the
        /// permit are included.
        /// </summary>
        public static async Task<List<TransportOrder>> ForPermitAsync(string permitNo, string cs = "")
        {
            if (string.IsNullOrWhiteSpace(permitNo)) return new List<TransportOrder>();
            await PelbeVanTransport.EnsureTablesAsync(cs);
            var orders = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT * FROM `transport_order` WHERE `permit_no` = @p" + PelbeVanBranchScope.And("`outlet_id`")
                + " ORDER BY `status` = 'Active' DESC, `start_date` DESC, `id` DESC;",
                Map, cs, new() { ["@p"] = permitNo.Trim() }) ?? new List<TransportOrder>();
            // Progress here also fills each order's permit text for this permit.
            await FillProgressAsync(orders, cs);
            return orders;
        }

        /// <summary>Switches the order's status.</summary>
        public static async Task<string> SetStatusAsync(long id, string status, string cs = "")
            => await PelbeVanDb.MySQLWorkAsync("UPDATE `transport_order` SET `status` = @s WHERE `id` = @id;",
                new Dictionary<string, object?> { ["@s"] = status, ["@id"] = id }, "", cs) ? "" : "The order could not be changed.";
        #endregion

        /// <summary>
        /// Starts a trip for today from the order, using its first route's places. It carries the
        /// order and permit numbers, which FillProgressAsync and TripsAsync use to find the trip.
        /// </summary>
        public static TransportTrip NewTrip(TransportOrder o) => new TransportTrip
        {
            TripDate = DateTime.Today, CustomerId = o.CustomerId, CustomerName = o.CustomerName,
            ProjectSite = o.Site, LoadingLocation = o.FromPlace, UnloadingLocation = o.ToPlace,
            OrderNo = o.OrderNo, PermitNo = o.PermitNo
        };

        /// <summary>
        /// Null becomes "", so callers can apply Cut and length checks without null tests.
        /// </summary>
        internal static string TrimOrEmpty(string? s) => (s ?? "").Trim();
    }
}

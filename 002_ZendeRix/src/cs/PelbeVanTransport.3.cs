using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq;

namespace ZendeRix.cs
{
    public static partial class PelbeVanTransport
    {
        /// <summary>Drivers for the dispatch dropdown: staff and agents, sorted by name.
        /// The Id keeps its prefix in the trip row: AG:{idx} marks an agent.</summary>
        public static async Task<List<TransportDriver>> DriversAsync(string cs = "")
        {
            // Staff with no status count as Active.
            var list = await PelbeVanDb.MySQLSelectTAsync<TransportDriver>(
                "SELECT `id`, TRIM(CONCAT(COALESCE(`fname_staff`,''), ' ', COALESCE(`lname_staff`,''))) AS n, " +
                "COALESCE(`mob_staff`,'') AS mob FROM `staff_register` " +
                "WHERE COALESCE(`moredetails`->>'$.status','Active') NOT IN ('Inactive','Terminated','Resigned')" +
                PelbeVanBranchScope.MasterAnd("staff", "`outlet_id`") + ";",
                r => new TransportDriver(S(r, "id"), S(r, "n"), "Staff", S(r, "mob")), cs, null);
            var all = list ?? new List<TransportDriver>();
            try
            {
                var ag = await PelbeVanDb.MySQLSelectTAsync<TransportDriver>(
                    "SELECT `id`, COALESCE(NULLIF(`moredetails`->>'$.idx',''), CAST(`id` AS CHAR)) AS idx, " +
                    "COALESCE(`moredetails`->>'$.Name','') AS n, COALESCE(`moredetails`->>'$.Mob','') AS mob " +
                    "FROM `agent` WHERE COALESCE(`moredetails`->>'$.Status','') <> 'Disable';",
                    r => new TransportDriver("AG:" + S(r, "idx"), S(r, "n"), "Agent", S(r, "mob")), cs, null);
                // If the agent query fails, the staff list is still returned.
                all.AddRange(ag ?? new List<TransportDriver>());
            }
            catch { /* agent module may be absent */ }
            // Drivers without a name are dropped after both lists are merged. The sort ignores
            // case across staff and agents.
            return all.Where(d => d.Name.Length > 0).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        // ---------------- Lorry hire: dispatch trips ----------------
        /// <summary>The item facts the trip engine needs, with weights/volumes resolved into
        /// the BASE unit (kg, m3) and a conversion map base-unit -> other units.</summary>
        public static async Task<TransportItemFacts> ItemFactsAsync(string uid, string cs = "")
        {
            // Returns null for a blank uid without touching the database.
            if (string.IsNullOrWhiteSpace(uid)) return null;
            bool variants = false;
            try
            {
                string v = await PelbeVanDb.MySQLStringAsync(
                    "SELECT 1 FROM `itemvariant` WHERE `refno` = @u LIMIT 1;",
                    new Dictionary<string, object> { ["@u"] = uid }, cs);
                variants = (v == "1");
            }
            catch { }
            var list = await PelbeVanDb.MySQLSelectTAsync<TransportItemFacts>(
                "SELECT `UID`, `Name`, `Quantityin`, `SellingPrice`, `VAT`, `i`, `porc`, " +
                "COALESCE(`moredetails`, JSON_OBJECT()) AS md FROM `items` WHERE `UID` = @u LIMIT 1;",
                r =>
                {
                    string baseUnit = S(r, "Quantityin");
                    // Items with no base unit are treated as NOS, so the map always has a key
                    // worth 1.
                    if (baseUnit.Length == 0) baseUnit = "NOS";
                    var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { [baseUnit] = 1 };
                    double kg = 0, m3 = 0; bool hasBatch = false;
                    try
                    {
                        if (Newtonsoft.Json.Linq.JToken.Parse(S(r, "md")) is Newtonsoft.Json.Linq.JObject md)
                        {
                            hasBatch = ((bool?)md["HasBatch"]) ?? false;
                            if (md["StockDetails"] is Newtonsoft.Json.Linq.JObject sd)
                            {
                                // Net weight is used, falling back to gross when no net is set.
                                kg = ToKg(Qf("NetWeight") > 0 ? Qf("NetWeight") : Qf("GrossWeight"), (string)sd["WeightUnit"] ?? "g");
                                double ml = ToMetres(1, (string)sd["DimenUnit"] ?? "mm");
                                // ml is metres per one dimension unit, so every side is scaled
                                // before multiplying. For example, 500 × 400 × 250 mm gives 0.5 ×
                                // 0.4 × 0.25 = 0.05 m3.
                                m3 = Qf("Length") * ml * Qf("Width") * ml * Qf("Height") * ml;
                            }
                            if (md["UoM"] is Newtonsoft.Json.Linq.JArray uom)
                                foreach (var g in uom.OfType<Newtonsoft.Json.Linq.JObject>())
                                {
                                    string from = ((string)g["FromUQC"] ?? "").Trim();
                                    string to = ((string)g["ToUQC"] ?? "").Trim();
                                    // A Convert that is missing or not a number counts as 1, so
                                    // the target unit is treated as equal to its source.
                                    double cv = double.TryParse(g["Convert"]?.ToString(), System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 1;
                                    // Rows with no target unit, or with a zero or negative factor,
                                    // are ignored rather than zeroing a quantity.
                                    if (to.Length == 0 || cv <= 0) continue;
                                    // The map only grows forwards: a row whose FromUQC is neither
                                    // blank, the base unit nor a unit already resolved by an
                                    // earlier row is skipped. So BOX before PCS matters. With
                                    // NOS→BOX at 10 and then BOX→PCS at 12, PCS resolves to 120
                                    // per NOS; in the opposite order PCS is lost.
                                    if (from.Length == 0 || from.Equals(baseUnit, StringComparison.OrdinalIgnoreCase))
                                        map[to] = cv;
                                    else if (map.TryGetValue(from, out double baseToFrom))
                                        map[to] = cv * baseToFrom;
                                }
                        }
                    }
                    catch { }
                    return new TransportItemFacts
                    {
                        Uid = S(r, "UID"), Name = S(r, "Name"), BaseUnit = baseUnit, UnitToBase = map,
                        KgPerBase = Math.Round(kg, 6), M3PerBase = Math.Round(m3, 9),
                        SellingPrice = D(r["SellingPrice"]), TaxPct = D(r["VAT"]),
                        PriceInclusive = S(r, "i").Contains("sp", StringComparison.OrdinalIgnoreCase),
                        Porc = S(r, "porc"), NotSellable = hasBatch || variants
                    };
                },
                cs, new Dictionary<string, object> { ["@u"] = uid });
            // Null when no item has this UID, the same as for a blank UID.
            return list?.FirstOrDefault();
        }

        /// <summary>Trip weights and loads are in whatever unit the item carries its weights in
        /// (g, kg, mt ...): convert to kg for the vehicle capacity test and for billing.</summary>
        public static double ToKg(double v, string unit)
        {
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "kg": case "kgs": return v;
                case "mg": return v / 1000000;
                case "mt": case "ton": case "t": case "tons": case "tonne": return v * 1000;
                case "lb": case "lbs": return v * 0.45359237;
                case "oz": return v * 0.028349523125;
                // Any unknown or blank unit is read as grams. For example, 2500 with no unit gives
                // 2.5 kg, and 2.5 lb gives about 1.134 kg.
                default: return v / 1000; // g, gm and the rest
            }
        }

        /// <summary>Dimension units of the item (mm, cm, in, ft ...) converted to metres,
        /// for the item's volume.</summary>
        public static double ToMetres(double v, string unit)
        {
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "m": return v;
                case "cm": return v / 100;
                case "in": case "inch": return v * 0.0254;
                case "ft": case "feet": return v * 0.3048;
                // Any unknown or blank unit is read as millimetres.
                default: return v / 1000; // mm and the rest
            }
        }

        // ---------------- Stock moves ----------------
        /// <summary>Source picks for the dispatch screen: Main Stock first, then the stock
        /// locations in scope, leaving out the delivered-not-invoiced holding locations.</summary>
        public static async Task<List<TransportPick>> LoadLocationsAsync(string cs = "")
        {
            var st = await LoadSettingsAsync(cs);
            // Holding locations of every outlet are left out, so delivered goods cannot be picked
            // as a source.
            var delivered = new HashSet<string>(st.DeliveredLocations.Values);
            // Main Stock has an empty id and always comes first, ahead of the name-sorted
            // locations.
            var list = new List<TransportPick> { new TransportPick("", "Main Stock") };
            var vans = await PelbeVanDb.MySQLSelectTAsync<TransportPick>(
                "SELECT `id`, `location` FROM `location` WHERE 1=1" + PelbeVanBranchScope.StockAnd("`outlet_id`") +
                " ORDER BY `location`;", r => new TransportPick(S(r, "id"), S(r, "location")), cs, null);
            list.AddRange((vans ?? new List<TransportPick>()).Where(l => !delivered.Contains(l.Id)));
            return list;
        }

        /// <summary>The single per-outlet holding location for delivered, not yet invoiced
        /// material: created on first use and remembered in the settings.</summary>
        public static async Task<string> EnsureDeliveredLocationAsync(int outletId, string cs = "")
        {
            var st = await LoadSettingsAsync(cs);
            string key = outletId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A remembered id is reused only while its location row still exists. If the row was
            // removed, a new holding location is created and the setting is overwritten.
            if (st.DeliveredLocations.TryGetValue(key, out string id) && !string.IsNullOrEmpty(id)
                && await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `location` WHERE `id` = @id LIMIT 1;",
                    new Dictionary<string, object> { ["@id"] = id }, cs) == "1")
                return id;
            string suffix = "";
            // Outlet 1 gets the plain name. Other outlets add their code, or their name when the
            // code is blank.
            if (outletId != 1)
            {
                string code = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(NULLIF(`code`,''), `name`) FROM `outlet` WHERE `id` = @o LIMIT 1;",
                    new Dictionary<string, object> { ["@o"] = outletId }, cs) ?? "";
                if (code.Length > 0) suffix = " " + code;
            }
            string name = Cut("Delivered not invoiced" + suffix, 45);
            id = await PelbeVanDb.MySQLStringAsync(
                "INSERT INTO `location` (`location`,`system_id`,`moredetails`,`status`,`outlet_id`) " +
                "VALUES (@n,'','{\"transport\":\"delivered\"}','',@o); SELECT LAST_INSERT_ID();",
                new Dictionary<string, object> { ["@n"] = name, ["@o"] = outletId }, cs) ?? "";
            // If the insert gives no usable id, the newest location with the same name is taken
            // instead.
            if (!long.TryParse(id, out long lid) || lid <= 0)
                id = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `id` FROM `location` WHERE `location` = @n ORDER BY `id` DESC LIMIT 1;",
                    new Dictionary<string, object> { ["@n"] = name }, cs) ?? "";
            // Throws rather than returning an empty id, since callers move stock into this
            // location.
            if (id.Length == 0)
                throw new InvalidOperationException("Could not create the \"Delivered not invoiced\" stock location.");
            st.DeliveredLocations[key] = id;
            // The settings are saved after creation, so later calls for this outlet find the id
            // without inserting again.
            await SaveSettingsAsync(st, cs);
            return id;
        }

        /// <summary>Lines of SELL on a trip short of stock at the LOAD location (the dispatch
        /// dialog's pre-flight). Empty list = the dispatch can take them.</summary>
        public static async Task<List<string>> StockShortagesAsync(TransportTrip t, string cs = "")
        {
            // Lines of the same item are summed, so two lines of 5 against a stock of 8 are
            // reported short.
            var sell = t.Items.Where(i => i.IsSell && i.Qty > 0)
                .GroupBy(i => i.ItemUid).ToList();
            if (sell.Count == 0) return new List<string>();
            // An empty load location means Main Stock, whose pick id is "".
            var have = await PelbeVanVanStock.StockAtAsync(t.LoadLocationId ?? "",
                sell.Select(g => g.Key), cs);
            var issues = new List<string>();
            foreach (var g in sell)
            {
                double need = g.Sum(x => x.Qty);
                // Items with no stock row count as 0 on hand.
                double got = have.TryGetValue(g.Key, out double q) ? q : 0;
                // A shortfall is reported only when stock is short by more than Eps, so rounding
                // noise in quantities does not block a dispatch.
                if (got + Eps < need)
                    issues.Add($"{g.First().ItemName}: needs {N(need)} {g.First().Unit}, {N(got)} in stock");
            }
            return issues;
        }

        /// <summary>Move the trip's SELL material: load->delivering on a dispatch,
        /// back on a step-back. Zero lines are skipped.</summary>
        private static async Task<(bool, string)> MoveSellStockAsync(TransportTrip t, bool back, string cs)
        {
            var lines = t.Items.Where(i => i.IsSell && i.Qty > 0)
                .Select(i => new PelbeVanVanStock.Line(i.ItemUid, i.ItemName, i.Qty, 0, i.Rate)).ToList();
            if (lines.Count == 0) return (true, "");
            // Trips without an outlet use the current branch.
            int outlet = t.OutletId > 0 ? t.OutletId : PelbeVanBranchScope.CurrentBranchId;
            // A step-back takes the goods from the location recorded on the trip. This undoes the
            // move that was made, even if the outlet's holding location has since been replaced.
            // With no recorded location, it falls back to the current one.
            string delivered = back && t.DeliveredLocationId.Length > 0
                ? t.DeliveredLocationId : await EnsureDeliveredLocationAsync(outlet, cs);
            // Each move needs its own document number. For trip T100, the first move is T100, then
            // T100-1, T100-2, and so on, because stock_moves rises on every move in either
            // direction.
            string doc = t.StockMoves == 0 ? t.TripNo : $"{t.TripNo}-{t.StockMoves}";
            string src = back ? delivered : (t.LoadLocationId ?? "");
            string dest = back ? (t.LoadLocationId ?? "") : delivered;
            var (ok, err) = await PelbeVanVanStock.TransferAsync(doc, src, dest, t.TripDate, lines, outlet,
                back ? "Trip " + t.TripNo + " reopened: material back to stock" : "Trip " + t.TripNo + " delivered to " + t.CustomerName, cs);
            // On a failed transfer the trip row is left untouched, so stock_moved and the counter
            // still describe the last successful move.
            if (!ok) return (false, err);
            // stock_moved is 1 after a dispatch and 0 after a step-back. The location used is
            // stored so a later step-back can find it.
            await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_trip` SET `stock_moved` = @m, `stock_doc` = @d, `delivered_location_id` = @dl, " +
                "`stock_moves` = `stock_moves` + 1 WHERE `trip_no` = @no;",
                new Dictionary<string, object> { ["@m"] = back ? 0 : 1, ["@d"] = doc, ["@dl"] = delivered, ["@no"] = t.TripNo }, "", cs);
            return (true, "");
        }


        /// <summary>
        /// A null tare date stays null, and the asset id is cut to a whole number.
        /// </summary>
        private static TransportVehicle MapVehicle(MySqlConnector.MySqlDataReader r) => new TransportVehicle
        {
            Id = S(r, "id"), VehicleNo = S(r, "vehicle_no"), VehicleType = S(r, "vehicle_type"),
            Ownership = S(r, "ownership"), OwnerSupplierId = S(r, "owner_supplier_id"), OwnerName = S(r, "owner_name"),
            DriverId = S(r, "driver_id"), DriverName = S(r, "driver_name"),
            Capacity = D(r["capacity"]), CapacityUnit = S(r, "capacity_unit"), OpeningOdo = D(r["opening_odo"]),
            ServiceUid = S(r, "service_uid"), ServiceName = S(r, "service_name"),
            BillingBasis = TransportBasis.Normalize(S(r, "billing_basis")), BillingUnit = S(r, "billing_unit"),
            DefaultRate = D(r["default_rate"]), MinQty = D(r["min_qty"]), MinAmount = D(r["min_amount"]),
            OwnerBasis = TransportBasis.Normalize(S(r, "owner_basis")), OwnerUnit = S(r, "owner_unit"),
            OwnerRate = D(r["owner_rate"]), OwnerMinQty = D(r["owner_min_qty"]), OwnerMinAmount = D(r["owner_min_amount"]),
            CostCentreId = S(r, "cost_centre_id"), Status = S(r, "status"), Notes = S(r, "notes"),
            StoredTareKg = D(r["stored_tare_kg"]), TareDate = r["tare_date"] is DBNull ? null : (DateTime?)Convert.ToDateTime(r["tare_date"], System.Globalization.CultureInfo.InvariantCulture),
            ExpectedKmpl = D(r["expected_kmpl"]), ExpectedLph = D(r["expected_lph"]),
            AssetId = (int)D(r["asset_id"]), Crew = TransportCrewMember.Of(S(r, "moredetails"))
        };

        public static async Task<List<TransportVehicle>> ListVehiclesAsync(bool includeInactive = false, string cs = "")
        {
            // The tables are created if missing before they are read.
            await EnsureTablesAsync(cs);
            return await PelbeVanDb.MySQLSelectTAsync<TransportVehicle>(
                VehicleSelect + (includeInactive ? "" : "WHERE v.`status` = 'Active' ") + "ORDER BY v.`vehicle_no`;",
                MapVehicle, cs, null) ?? new List<TransportVehicle>();
        }

        /// <summary>
        /// Returns null when no vehicle has this id.
        /// </summary>
        public static async Task<TransportVehicle> GetVehicleAsync(string id, string cs = "") =>
            (await PelbeVanDb.MySQLSelectTAsync<TransportVehicle>(
                "SELECT v.*, COALESCE((SELECT i.`Name` FROM `items` i WHERE i.`UID` = v.`service_uid` LIMIT 1), '') AS service_name " +
                "FROM `transport_vehicle` v WHERE v.`id` = @id LIMIT 1;", MapVehicle, cs,
                new Dictionary<string, object> { ["@id"] = id }))?.FirstOrDefault();

        /// <summary>
        /// Keeps only letters and digits, in upper case. For example, "ka 01-x 9" becomes "KA01X9".
        /// </summary>
        public static string NormalizeVehicleNo(string no) =>
            new string((no ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        /// <summary>Inserts or updates (existing id). New vehicles take their id from the
        /// account number counter; every vehicle gets its cost centre and fixed asset.</summary>
        public static async Task<string> SaveVehicleAsync(TransportVehicle v, IPelbeVanNumberSource numbers, string cs = "")
        {
            await EnsureTablesAsync(cs);
            bool isNew = string.IsNullOrEmpty(v.Id);
            // Normalised before the length and duplicate checks, so "mh-12 ab 1234" and
            // "MH12AB1234" are the same vehicle.
            v.VehicleNo = NormalizeVehicleNo(v.VehicleNo);
            // Any ownership other than "Hired" is saved as Own.
            v.Ownership = v.Ownership == "Hired" ? "Hired" : "Own";
            v.BillingBasis = TransportBasis.Normalize(v.BillingBasis);
            v.OwnerBasis = TransportBasis.Normalize(v.OwnerBasis);
            v.Status = v.Status == "Inactive" ? "Inactive" : "Active";
            // A unit is kept only for Quantity billing, and the same applies to the owner unit
            // below.
            if (v.BillingBasis != "Quantity") v.BillingUnit = "";
            if (v.OwnerBasis != "Quantity") v.OwnerUnit = "";
            if (v.VehicleNo.Length < 2) return "Enter the vehicle number.";
            if (v.VehicleNo.Length > 30) return "The vehicle number is too long.";
            if (v.Capacity < 0 || v.OpeningOdo < 0 || v.DefaultRate < 0 || v.OwnerRate < 0)
                return "Capacity, opening reading and rates cannot be negative.";
            if (v.MinQty < 0 || v.MinAmount < 0 || v.OwnerMinQty < 0 || v.OwnerMinAmount < 0)
                return "Minimums cannot be negative.";
            if (v.BillingBasis == "Trip") v.MinQty = 0;     // trips carry no meter
            if (v.OwnerBasis == "Trip") v.OwnerMinQty = 0;
            if (v.BillingBasis == "Quantity" && string.IsNullOrWhiteSpace(v.BillingUnit))
                return "Pick the unit the vehicle bills by (MT, Brass, Litre …).";
            if (string.IsNullOrWhiteSpace(v.ServiceUid))
                return "Link the vehicle to a service: trips are billed with it.";
            var svc = await GetServiceAsync(v.ServiceUid, cs);
            if (svc == null) return "The linked service was not found.";
            if (svc.Disabled) return "The service \"" + svc.Name + "\" is disabled.";
            if (v.IsHired)
            {
                if (string.IsNullOrWhiteSpace(v.OwnerSupplierId)) return "A hired vehicle needs its owner (a supplier) for settlements.";
                if (v.OwnerBasis == "Quantity" && string.IsNullOrWhiteSpace(v.OwnerUnit)) return "Pick the unit the owner is paid by.";
                // The owner name always comes from the supplier record, never from what was typed.
                v.OwnerName = await PelbeVanDb.MySQLStringAsync("SELECT `Supplier` FROM `supplier` WHERE `SupplierId` = @s LIMIT 1;",
                    new Dictionary<string, object> { ["@s"] = v.OwnerSupplierId }, cs) ?? "";
                if (v.OwnerName.Length == 0) return "The owner supplier was not found.";
            }
            else
            {
                // An own vehicle keeps no owner payment terms.
                v.OwnerSupplierId = ""; v.OwnerName = ""; v.OwnerRate = 0; v.OwnerUnit = ""; v.OwnerMinQty = 0; v.OwnerMinAmount = 0;
            }
            // For a new vehicle the id is empty, so any existing row with this number counts as a
            // duplicate.
            string dupe = await PelbeVanDb.MySQLStringAsync(
                "SELECT `id` FROM `transport_vehicle` WHERE `vehicle_no` = @no AND `id` <> @id LIMIT 1;",
                new Dictionary<string, object> { ["@no"] = v.VehicleNo, ["@id"] = v.Id }, cs);
            if (!string.IsNullOrEmpty(dupe)) return "Vehicle " + v.VehicleNo + " already exists.";

            // The cost centre must be known before the row is written, because both the insert and
            // the update store it.
            v.CostCentreId = await EnsureVehicleCostCentreAsync(v, numbers, cs);

            var p = new Dictionary<string, object>
            {
                ["@id"] = v.Id, ["@no"] = v.VehicleNo, ["@type"] = Cut(v.VehicleType, 40),
                ["@own"] = v.Ownership, ["@osid"] = Cut(v.OwnerSupplierId, 45), ["@oname"] = Cut(v.OwnerName, 150),
                ["@did"] = Cut(v.DriverId, 45), ["@dname"] = Cut(v.DriverName, 100),
                ["@cap"] = v.Capacity, ["@capu"] = Cut(v.CapacityUnit, 20), ["@odo"] = v.OpeningOdo,
                ["@svc"] = v.ServiceUid,
                ["@basis"] = v.BillingBasis, ["@bunit"] = Cut(v.BillingUnit, 20),        ["@rate"] = v.DefaultRate, ["@obasis"] = v.OwnerBasis, ["@ounit"] = Cut(v.OwnerUnit, 20),
                ["@orate"] = v.OwnerRate, ["@minq"] = v.MinQty, ["@mina"] = v.MinAmount,
                ["@ominq"] = v.OwnerMinQty, ["@omina"] = v.OwnerMinAmount,
                ["@cc"] = v.CostCentreId, ["@st"] = v.Status, ["@notes"] = Cut(v.Notes, 500)
            };
            if (isNew)
            {
                string newId = ((await numbers.NextAccountIdAsync()) ?? "").Trim();
                if (newId.Length == 0) return "No vehicle id could be taken from the account number counter.";
                if (newId.Length > 45) return "The vehicle id \"" + newId + "\" is too long.";
                // The method refuses rather than overwriting when the counter hands out an id that
                // is already taken.
                if (await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `transport_vehicle` WHERE `id` = @id LIMIT 1;",
                    new Dictionary<string, object> { ["@id"] = newId }, cs) == "1")
                    return "Vehicle id " + newId + " is already used: check the account number counter in Organization Rules.";
                p["@id"] = newId;
                if (!await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `transport_vehicle` (`id`,`vehicle_no`,`vehicle_type`,`ownership`,`owner_supplier_id`,`owner_name`,`driver_id`,`driver_name`,`capacity`,`capacity_unit`,`opening_odo`,`service_uid`,`billing_basis`,`billing_unit`,`default_rate`,`min_qty`,`min_amount`,`owner_basis`,`owner_unit`,`owner_rate`,`owner_min_qty`,`owner_min_amount`,`cost_centre_id`,`status`,`notes`) " +
                    "VALUES (@id,@no,@type,@own,@osid,@oname,@did,@dname,@cap,@capu,@odo,@svc,@basis,@bunit,@rate,@minq,@mina,@obasis,@ounit,@orate,@ominq,@omina,@cc,@st,@notes);",
                    p, "", cs)) return "The vehicle could not be saved.";
                v.Id = newId;
            }
            else
            {
                if (!await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `transport_vehicle` SET `vehicle_no`=@no,`vehicle_type`=@type,`ownership`=@own,`owner_supplier_id`=@osid,`owner_name`=@oname,`driver_id`=@did,`driver_name`=@dname,`capacity`=@cap,`capacity_unit`=@capu,`opening_odo`=@odo,`service_uid`=@svc,`billing_basis`=@basis,`billing_unit`=@bunit,`default_rate`=@rate,`min_qty`=@minq,`min_amount`=@mina,`owner_basis`=@obasis,`owner_unit`=@ounit,`owner_rate`=@orate,`owner_min_qty`=@ominq,`owner_min_amount`=@omina,`cost_centre_id`=@cc,`status`=@st,`notes`=@notes WHERE `id`=@id;",
                    p, "", cs)) return "The vehicle could not be saved.";
            }
            // Written after the insert or update, so new rows get it too. Negative expectations
            // are stored as 0. Invalid moredetails is replaced by an empty object, and otherwise
            // only $.Crew changes.
            await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_vehicle` SET `expected_kmpl` = @ekm, `expected_lph` = @elph, `moredetails` = JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.Crew', CAST(@crew AS JSON)) WHERE `id` = @id;",
                new Dictionary<string, object> { ["@ekm"] = Math.Max(0, v.ExpectedKmpl), ["@elph"] = Math.Max(0, v.ExpectedLph), ["@id"] = v.Id, ["@crew"] = TransportCrewMember.Json(v.Crew, v.DriverId) }, "", cs);
            await PelbeVanItemHelper.InsertUserLogs(v.VehicleNo, 0, "Vehicle", VehicleTable, "Vehicle", !isNew, "", "", "", "");
            // The fixed asset is saved last. If it fails, the vehicle row stays saved and the
            // message says so.
            string assetErr = await SaveVehicleAssetAsync(v, numbers, cs);
            return assetErr.Length == 0 ? "" : "Vehicle " + v.VehicleNo + " is saved, but its fixed asset is not: " + assetErr;
        }

    }
}

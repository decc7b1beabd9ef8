using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Models;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ZendeRix.cs
{
    /// <summary>
    /// Jobs given to drivers (the order's vehicles) and the per-load links they work from — extends
    /// <see cref="PelbeVanTransportOrders"/> and <see cref="PelbeVanTransport"/>.
    ///
    /// A load is a <see cref="TransportTrip"/>. The one per-vehicle fact a trip doesn't already have is the
    /// journey link and PIN, so they live on the order's own <c>moredetails</c> (<see cref="TransportJobLink"/>)
    /// rather than in a table of their own.
    /// </summary>
    public static class PelbeVanTransportJobs
    {
        // ══════════════════════════════════════════════════════════════════
        //  The job given to a vehicle — the driver's screen
        // ══════════════════════════════════════════════════════════════════
        //
        // These actions all act on the one vehicle the link was sent for, never on "the order's
        // vehicles": the link knows its own vehicle.

        /// <summary>A job can be several loads on one order. This is comfortably more than a day's work; it
        /// just keeps one bad request from filing thousands of trips.</summary>
        public const int MaxLoadsAtOnce = 200;

        private static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static DateTime? FromUnix(long s) => s <= 0 ? (DateTime?)null : DateTimeOffset.FromUnixTimeSeconds(s).LocalDateTime;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ── The link's shape ───────────────────────────────────────────────

        /// <summary>`J{key}.{sealed database}` — the `J` marks a job link among the other driver links.</summary>
        public static bool IsJobToken(string token)
        {
            var p = (token ?? "").Trim().Split('.');
            // 23 characters is the leading J plus the 22-character key that LinkPairAsync requires
            // before it reuses a key. The second part is the sealed database, which is checked
            // only in VerifyAsync.
            return p.Length == 2 && p[0].Length == 23 && p[0][0] == 'J';
        }

        // ── Reading & writing what an order knows about its vehicles ─────────

        /// <summary>The order's links to its drivers (empty on any order that has none).</summary>
        public static async Task<List<TransportJobLink>> LinksAsync(long orderId, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // A missing Links entry comes back as "" and unreadable JSON is caught, so both give
            // an empty list. A later save then writes only the links built from that empty list.
            var json = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`moredetails`->>'$.Links', '') FROM `transport_order` WHERE `id` = @id;", new Dictionary<string, object?> { ["@id"] = orderId }, cs) ?? "";
            try { return json.Length > 0 ? JsonConvert.DeserializeObject<List<TransportJobLink>>(json) ?? new() : new(); }
            catch { return new(); }
        }

        private static async Task<string> SaveLinksAsync(long orderId, List<TransportJobLink> links, string cs)
        {
            // The CASE turns a NULL or invalid moredetails into a fresh object, so JSON_SET still
            // works and other keys survive. CAST stores the list as a real JSON array, which the
            // JSON_SEARCH on '$.Links[*].Key' in VerifyAsync relies on.
            var done = await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_order` SET `moredetails` = JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.Links', CAST(@j AS JSON)) WHERE `id` = @id;",
                new Dictionary<string, object?> { ["@id"] = orderId, ["@j"] = JsonConvert.SerializeObject(links, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Include }) }, "", cs);
            return done ? "" : "The order's driver link could not be saved.";
        }

        /// <summary>The vehicle ids (trip-vehicle ids) assigned to the order, in order.</summary>
        public static async Task<List<string>> AssignedAsync(long orderId, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            var json = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`moredetails`->>'$.Vehicles', '') FROM `transport_order` WHERE `id` = @id;", new Dictionary<string, object?> { ["@id"] = orderId }, cs) ?? "";
            try { return json.Length > 0 ? JsonConvert.DeserializeObject<List<string>>(json) ?? new() : new(); }
            catch { return new(); }
        }

        private static async Task<string> SaveAssignedAsync(long orderId, List<string> ids, string cs)
        {
            var done = await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_order` SET `moredetails` = JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.Vehicles', CAST(@j AS JSON)) WHERE `id` = @id;",
                new Dictionary<string, object?> { ["@id"] = orderId, ["@j"] = JsonConvert.SerializeObject(ids) }, "", cs);
            return done ? "" : "The order's vehicles could not be saved.";
        }

        /// <summary>Assigns a vehicle to the order. A vehicle added earlier keeps its assignment order;
        /// assigning one already there is a no-op.</summary>
        public static async Task<string> AssignAsync(long orderId, string vehicleId, string cs = "")
        {
            if (string.IsNullOrWhiteSpace(vehicleId)) return "Pick the vehicle.";
            var v = await PelbeVanTransport.GetVehicleAsync(vehicleId, cs);
            if (v == null) return "The vehicle was not found.";

            // Ids compare ordinally, so the same vehicle id in another case counts as a new
            // vehicle. A duplicate returns "", which callers read as success.
            var ids = await AssignedAsync(orderId, cs);
            if (ids.Contains(vehicleId)) return "";
            ids.Add(vehicleId);
            return await SaveAssignedAsync(orderId, ids, cs);
        }

        /// <summary>Drops a vehicle from the order and stops its link. Trips a removed vehicle already has
        /// stay — they are real work that happened.</summary>
        public static async Task<string> UnassignAsync(long orderId, string vehicleId, string cs = "")
        {
            var ids = await AssignedAsync(orderId, cs);
            // Removing an id that isn't there changes nothing, but the list is still saved. The
            // link is stopped only after that save succeeds.
            ids.Remove(vehicleId);
            var err = await SaveAssignedAsync(orderId, ids, cs);
            if (err.Length > 0) return err;
            return await StopAsync(orderId, vehicleId, cs);
        }

        // ── The order's vehicles, as the office screen shows them ──────────

        /// <summary>Every vehicle assigned to the order and every vehicle it has trips for, with its link
        /// state and load counts (all loads, and the ones on this date).</summary>
        public static async Task<List<TransportJobVehicle>> VehiclesAsync(long orderId, DateTime today, string cs = "")
        {
            var o = await PelbeVanTransportOrders.GetAsync(orderId, cs);
            if (o == null) return new();

            var assigned = await AssignedAsync(orderId, cs);
            var links = await LinksAsync(orderId, cs);

            // Loads: how many this vehicle has done on the order, how many on this date, and when the last one was.
            var loadsSql = "SELECT `vehicle_id`, COUNT(*) AS n, SUM(`trip_date` = @d) AS t, MAX(`trip_date`) AS last "
                         + "FROM `transport_trip` WHERE `order_no` = @o AND `status` <> 'Cancelled' GROUP BY `vehicle_id`;";
            // SUM(`trip_date` = @d) counts the rows on that date, because the comparison yields 1
            // or 0. Cancelled trips are left out of every count. One row per vehicle_id keeps the
            // dictionary keys unique.
            var byVehicle = (await PelbeVanDb.MySQLSelectTAsync($@"{loadsSql}",
                r => new VehicleLoads(PelbeVanDb.SafeStr(r, "vehicle_id"), (int)PelbeVanTransport.D(r["n"]), (int)PelbeVanTransport.D(r["t"]),
                    r["last"] is not DBNull ? Convert.ToDateTime(r["last"], Inv) : (DateTime?)null),
                cs, new Dictionary<string, object?> { ["@o"] = o.OrderNo, ["@d"] = today.Date }) ?? new()).ToDictionary(x => x.Id);

            var ids = new List<string>(assigned);
            // Assigned vehicles come first, in assignment order. After them come vehicles that
            // have trips on the order but are no longer assigned, so their loads still show.
            ids.AddRange(byVehicle.Keys.Where(k => !assigned.Contains(k)));

            var vehicles = new List<TransportJobVehicle>();
            foreach (var id in ids)
            {
                var v = await PelbeVanTransport.GetVehicleAsync(id, cs);
                // A vehicle missing from the vehicle master is left off the list, even when it has
                // trips.
                if (v == null) continue;
                var link = links.FirstOrDefault(x => x.VehicleId == id);
                // With no trips, load stays null and the counts below read as 0.
                byVehicle.TryGetValue(id, out var load);
                vehicles.Add(new()
                {
                    VehicleId = id, VehicleNo = v.VehicleNo, VehicleType = v.VehicleType, DriverName = v.DriverName,
                    Assigned = assigned.Contains(id),
                    LoadsTotal = load?.N ?? 0, LoadsToday = load?.T ?? 0, LastLoad = load?.Last,
                    HasLink = link != null && link.Active, Pin = link?.Pin ?? "",
                });
            }
            return vehicles;
        }

        // ── Sending a vehicle its link ─────────────────────────────────────

        /// <summary>The vehicle's link (J{key}.{sealed database}), creating and sealing it if there is none.
        /// Returns the preferred link, whether it is LAN-only, and any error.</summary>
        public static async Task<(string Link, bool Lan, string Error)> LinkAsync(long orderId, string vehicleId, bool renew = false, string cs = "")
        {
            var l = await LinkPairAsync(orderId, vehicleId, renew, cs);
            // Lan is true exactly when there is no public address to compose.
            return (l.Pair.Preferred, l.Pair.Public.Length == 0, l.Error);
        }

        /// <summary>Both addresses the job link can land on; the token is sealed for the database that
        /// hands it out.</summary>
        public static async Task<(PelbeVanTransportDriver.DriverLinkPair Pair, string Error)> LinkPairAsync(long orderId, string vehicleId, bool renew = false, string cs = "")
        {
            var none = new PelbeVanTransportDriver.DriverLinkPair("", "");
            var o = await PelbeVanTransportOrders.GetAsync(orderId, cs);
            if (o == null) return (none, "The order was not found.");
            if (!o.IsActive) return (none, $"Order {o.OrderNo} is {o.Status.ToLowerInvariant()}.");

            var v = await PelbeVanTransport.GetVehicleAsync(vehicleId, cs);
            if (v == null) return (none, "Pick the vehicle.");

            var addresses = await PelbeVanTransportDriver.BothAddressesAsync(cs);
            if (!addresses.Any) return (none, "There is no address for the link: start the PWA server on this PC (PWA window ▸ Drivers) for a local link, or keep the database on PelbeVan cloud (dbN.cloud.example) or enter the PelbeVan Web driver address in Transport settings for a public one.");

            // Assigning is what puts the vehicle in the sheet; the link hangs off it.
            await AssignAsync(orderId, v.Id, cs);
            var settings = await PelbeVanTransport.LoadSettingsAsync(cs);
            var links = await LinksAsync(orderId, cs);
            var link = links.FirstOrDefault(x => x.VehicleId == v.Id);
            if (link == null)
            {
                link = new TransportJobLink { VehicleId = v.Id };
                links.Add(link);
            }
            link.VehicleNo = v.VehicleNo;

            // A renewal, a stopped link or a malformed key gets a fresh key, so earlier tokens
            // stop matching in VerifyAsync. The lockout counters restart with it. The PIN is kept.
            if (renew || !link.Active || link.Key.Length != 22)
            {
                link.Key = PelbeVanTransportDriver.B64(RandomNumberGenerator.GetBytes(16));
                link.Fails = 0; link.Locked = 0; link.Lockouts = 0;
                link.Active = true;
            }
            // A PIN is generated only when none is set, so an office-chosen PIN survives renewals.
            if (settings.DriverPinAlways && link.Pin.Length == 0) link.Pin = PelbeVanTransportDriver.RandomPin();

            // Saving comes before composing, so the returned link always carries the stored key.
            var err = await SaveLinksAsync(orderId, links, cs);
            if (err.Length > 0) return (none, err);

            // The link points at the database holding the order: the one cs opens.
            var db = await PelbeVanDb.MySQLStringAsync("SELECT DATABASE();", null, cs) ?? "";
            // The same J-prefixed key is passed here to SealDb and in VerifyAsync to OpenDb. A
            // database part taken from another link therefore doesn't open under this key.
            return (addresses.Compose("J" + link.Key + "." + PelbeVanTransportDriver.SealDb(db, "J" + link.Key)), "");
        }

        public static async Task<string> SetPinAsync(long orderId, string vehicleId, string pin, string cs = "")
        {
            pin = (pin ?? "").Trim();
            var bad = PelbeVanTransportDriver.CheckPin(pin);
            if (bad.Length > 0) return bad;

            var v = await PelbeVanTransport.GetVehicleAsync(vehicleId, cs);
            if (v == null) return "Pick the vehicle.";
            var links = await LinksAsync(orderId, cs);
            var link = links.FirstOrDefault(x => x.VehicleId == v.Id);
            // Setting a PIN before any link exists creates an inactive link to hold it.
            // LinkPairAsync later finds that link, gives it a key and keeps the PIN.
            if (link == null)
            {
                link = new TransportJobLink { VehicleId = v.Id, VehicleNo = v.VehicleNo, Active = false };
                links.Add(link);
            }
            link.Pin = pin;
            // A new PIN starts with no failed attempts and no lockout.
            link.Fails = 0; link.Locked = 0; link.Lockouts = 0;
            return await SaveLinksAsync(orderId, links, cs);
        }

        public static async Task<string> StopAsync(long orderId, string vehicleId, string cs = "")
        {
            var links = await LinksAsync(orderId, cs);
            var link = links.FirstOrDefault(x => x.VehicleId == vehicleId);
            // An unknown or already stopped link counts as success, so Unassign of a vehicle
            // without a link still returns "".
            if (link == null || !link.Active) return "";              // nothing to stop
            link.Active = false;
            // Clearing the key makes the JSON_SEARCH in VerifyAsync fail for every old token. The
            // PIN stays for a later link.
            link.Key = "";
            link.Fails = 0; link.Locked = 0; link.Lockouts = 0;
            return await SaveLinksAsync(orderId, links, cs);
        }

        /// <summary>Creates the link (if missing), sends it to the driver on WhatsApp, and returns it.</summary>
        public static async Task<(string Error, string Link)> SendAsync(long orderId, string vehicleId, string cs = "")
        {
            var (link, lan, err) = await LinkAsync(orderId, vehicleId, false, cs);
            // Past this point the link exists even if sending fails. Every later error still
            // returns it so the office can pass it on another way.
            if (err.Length > 0) return (err, "");

            var o = await PelbeVanTransportOrders.GetAsync(orderId, cs);
            var v = await PelbeVanTransport.GetVehicleAsync(vehicleId, cs);
            var driver = (await PelbeVanTransport.DriversAsync(cs)).FirstOrDefault(x => x.Id == v?.DriverId);
            var mobile = (driver?.Phone ?? "").Trim();
            // Any number shorter than 8 characters after trimming counts as no number.
            if (mobile.Length < 8) return ((driver?.Name ?? "The vehicle's driver") + " has no mobile number" + (driver == null ? " (the vehicle has no driver)." : "."), link);
            var shop = SettingsModel._PelbevanSet?.ShopName ?? "";
            // LinkAsync just succeeded, so the order and vehicle were found moments ago.
            var head = $"{shop}\nJob {o!.OrderNo} · {v!.VehicleNo}\n";
            var trip = string.Join(" · ", new[] { o.CustomerName, o.Site, o.HasManyRoutes ? $"{o.Routes.Count} routes" : o.RouteText }.Where(x => !string.IsNullOrWhiteSpace(x)));
            var url = link;
            var note = lan ? "\n(Works on the shop's Wi-Fi.)" : "";
            var links = await LinksAsync(orderId, cs);
            // The message only says a PIN exists and never contains it. The links are re-read
            // because LinkAsync may have just saved a new PIN.
            var pinNote = links.FirstOrDefault(x => x.VehicleId == vehicleId)?.Pin.Length > 0 ? "\nThe office will give you the PIN." : "";
            var text = head + trip + "\nOpen it for every load: Start next load, then mark arrival, delivery (photo) and the end.\n" + url + note + pinNote;
            var wa = await WhatsappHelper.SendmsgAsync(mobile, text);
            return wa != null && wa.IsSuccess ? ("", link) : ("The link was not sent: " + (wa?.Message ?? "no answer"), link);
        }

        // ── The driver's page: actions ─────────────────────────────────────

        /// <summary>The link in: token's database/order/vehicle against the PIN, plus the PIN lockout.</summary>
        private static async Task<JobAccess> VerifyAsync(string token, string pin, string cs)
        {
            var p = (token ?? "").Trim().Split('.');
            // Every rejection before the order-status check returns the same text.
            if (!IsJobToken(token ?? "")) return new(null, null, "This link is not valid. Ask the office to send it again.", false);
            var key = p[0].Substring(1);

            var claimDb = PelbeVanTransportDriver.OpenDb(p[1], p[0]);
            if (claimDb.Length == 0) return new(null, null, "This link is not valid. Ask the office to send it again.", false);
            // The sealed database must name the database this connection is on, compared without
            // case. A link sealed for another database is refused here.
            if (!string.Equals(await PelbeVanDb.MySQLStringAsync("SELECT DATABASE();", null, cs) ?? "", claimDb, StringComparison.OrdinalIgnoreCase))
                return new(null, null, "This link is not valid. Ask the office to send it again.", false);

            await PelbeVanTransport.EnsureTablesAsync(cs);
            // JSON_SEARCH only finds the order holding the key. Whether the link is active is
            // checked below. A non-numeric or empty result parses to 0.
            var orderId = long.TryParse(await PelbeVanDb.MySQLStringAsync(
                "SELECT `id` FROM `transport_order` WHERE JSON_VALID(`moredetails`) AND JSON_SEARCH(`moredetails`, 'one', @k, NULL, '$.Links[*].Key') IS NOT NULL LIMIT 1;",
                new Dictionary<string, object?> { ["@k"] = key }, cs) ?? "", NumberStyles.Integer, Inv, out var id) ? id : 0;
            if (orderId == 0) return new(null, null, "This link is not valid. Ask the office to send it again.", false);

            var links = await LinksAsync(orderId, cs);
            // Only an active link matches. The length check comes first because FixedTimeEquals
            // compares equal-length spans.
            var link = links.FirstOrDefault(x => x.Active && x.Key.Length == key.Length
                && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(x.Key), Encoding.ASCII.GetBytes(key)));
            if (link == null) return new(null, null, "This link is not valid. Ask the office to send it again.", false);

            var o = await PelbeVanTransportOrders.GetAsync(orderId, cs);
            if (o == null) return new(null, null, "This link is not valid. Ask the office to send it again.", false);
            if (!o.IsActive) return new(null, null, $"Job {o.OrderNo} is {o.Status.ToLowerInvariant()}. Ask the office.", false);

            // A link without a PIN skips the lockout bookkeeping entirely.
            if (link.Pin.Length == 0) return new(o, link, "", false);

            var now = UnixNow;
            // While a lockout runs, no PIN is compared and nothing is saved, so attempts in this
            // window add no failures.
            if (link.Locked > now) return new(null, null, "Too many wrong PINs. Try again " + PelbeVanTransportDriver.UnlockText(link.Locked, now) + ", or call the office.", true);

            pin = (pin ?? "").Trim();
            // An empty PIN asks for one without counting as a wrong attempt.
            if (pin.Length == 0) return new(null, null, "Enter the job PIN the office gave you.", true);
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(pin), Encoding.ASCII.GetBytes(link.Pin)))
            {
                // A good PIN clears the count even while a lockout is still on: a right attempt never
                // leaves the driver facing a waiting time they didn't earn.
                if (link.Fails > 0 || link.Lockouts > 0)
                {
                    // Reaching here means Locked is already in the past, so it is left as is.
                    link.Fails = 0; link.Lockouts = 0;
                    await SaveLinksAsync(orderId, links, cs);
                }
                return new(o, link, "", false);
            }
            // Properties can't be passed by ref, so the counters go through locals and are copied
            // back.
            var fails = link.Fails; var locked = link.Locked; var lockouts = link.Lockouts;
            var msg = PelbeVanTransportDriver.WrongPin(ref fails, ref locked, ref lockouts, now);
            link.Fails = fails; link.Locked = locked; link.Lockouts = lockouts;
            // The save result is ignored. The driver is told the PIN was wrong either way.
            await SaveLinksAsync(orderId, links, cs);
            return new(null, null, msg, true);
        }

        private sealed record VehicleLoads(string Id, int N, int T, DateTime? Last);
        private sealed record JobAccess(TransportOrder? Order, TransportJobLink? Link, string Error, bool NeedPin);

        /// <summary>One new load for this job and this vehicle, defaulted (<see cref="PelbeVanTransport.TripDefaultsAsync"/>),
        /// with the order's material as its one item — carried to the site or sold to the customer, whichever
        /// the order says. Route endpoints are set here too, so the driver knows where this load points.</summary>
        public static async Task<TransportTrip> NewLoadTripAsync(TransportOrder o, TransportVehicle v, DateTime date, double qty, int route = 0, string cs = "")
        {
            var s = await PelbeVanTransport.LoadSettingsAsync(cs);
            var t = await PelbeVanTransport.TripDefaultsAsync(v, cs);
            t.TripDate = date.Date;
            t.CustomerId = o.CustomerId; t.CustomerName = o.CustomerName; t.ProjectSite = o.Site;
            // RouteAt picks the route by index. Callers check the index only for multi-route
            // orders.
            var r = o.RouteAt(route);
            t.LoadingLocation = r.From; t.UnloadingLocation = r.To; t.OrderNo = o.OrderNo; t.PermitNo = o.PermitNo;
            t.Loads = 1;

            // The order names the material by master id, so the item goes on by that id:
            // the master's own unit and the Carried/Sold flag the order says.
            if (o.MaterialUid.Length > 0 && await PelbeVanTransport.ItemFactsAsync(o.MaterialUid, cs) is { } m)
            {
                // No item is added when the order has no material or the master id isn't found.
                // The trip then has no load to weigh.
                var item = new TransportTripItem
                {
                    LineType = o.SellMaterial ? "Sell" : "Carry",
                    ItemUid = m.Uid, ItemName = m.Name,
                    Unit = o.Unit.Length > 0 ? o.Unit : m.BaseUnit,
                    Qty = qty > 0 ? qty : o.LoadQty > 0 ? o.LoadQty : 1,
                    // The order's selling rate when it gave one, else the master's.
                    Rate = o.SellMaterial ? (o.MaterialRate > 0 ? o.MaterialRate : m.SellingPrice) : 0,
                };
                var (w, vol) = PelbeVanTransport.DefaultWeightVolume(item, m, s);
                item.WeightKg = w; item.VolumeM3 = vol;
                t.Items.Add(item);
            }
            return t;
        }

        // ── Creating the loads ─────────────────────────────────────────

        /// <returns>How the driver's «Start next load» knows whether there is anything worth telling:
        /// the trip's own warning when its load is bigger than the vehicle, else "".</returns>
        public static async Task<string> LoadOverCapacityAsync(long orderId, string vehicleId, double qtyPerLoad, int route = 0, string cs = "")
        {
            // Every way out without a warning returns "": setting off, order or vehicle missing,
            // no capacity, or no material. A caller never sees an error from this method.
            var s = await PelbeVanTransport.LoadSettingsAsync(cs);
            if (!s.WarnOverCapacity) return "";
            var o = await PelbeVanTransportOrders.GetAsync(orderId, cs);
            var v = await PelbeVanTransport.GetVehicleAsync(vehicleId, cs);
            if (o == null || v == null || v.Capacity <= 0 || o.MaterialUid.Length == 0) return "";
            // This trip is only measured, never saved, so today's date doesn't matter to the
            // result.
            var trip = await NewLoadTripAsync(o, v, DateTime.Today, qtyPerLoad, route, cs);
            var load = PelbeVanTransport.LoadInCapacityUnit(trip, v, s);
            // The 1e-6 margin keeps rounding noise from flagging a load equal to capacity. A
            // capacity of 10 with a load of 10.0000000001 gives no warning.
            return load <= v.Capacity + 1e-6 ? ""
                : $"Each load comes to {Math.Round(load, 3).ToString("#,0.###", Inv)} {v.CapacityUnit}, more than {v.VehicleNo}'s capacity ({v.Capacity.ToString("#,0.###", Inv)} {v.CapacityUnit}).";
        }

        /// <summary>Files <paramref name="count"/> loads for the job and the vehicle on <paramref name="date"/>.</summary>
        public static async Task<(int Made, int Completed, string Error)> AddLoadsAsync(long orderId, string vehicleId, DateTime date,
            int count, double qtyPerLoad, string user, string branch = "", int route = 0, string cs = "")
        {
            // count runs from 1 to MaxLoadsAtOnce. A qtyPerLoad of 0 is allowed and falls back to
            // the order's per-load quantity.
            if (count < 1) return (0, 0, "Enter how many loads.");
            if (count > MaxLoadsAtOnce) return (0, 0, $"At most {MaxLoadsAtOnce} loads at once.");
            if (qtyPerLoad < 0) return (0, 0, "The quantity per load can't be negative.");

            var o = await PelbeVanTransportOrders.GetAsync(orderId, cs);
            if (o == null) return (0, 0, "The order was not found.");
            if (!o.IsActive) return (0, 0, $"Order {o.OrderNo} is {o.Status.ToLowerInvariant()}.");
            // The route is checked only when the order has several routes. A single-route order
            // ignores it.
            if (o.HasManyRoutes && (route < 0 || route >= o.Routes.Count)) return (0, 0, "Pick the route the loads ran on.");
            var v = await PelbeVanTransport.GetVehicleAsync(vehicleId, cs);
            if (v == null) return (0, 0, "Pick the vehicle.");

            await AssignAsync(orderId, v.Id, cs);

            var made = 0; var done = 0; var why = "";
            // Trips are saved one at a time with no transaction. On a failure, the trips already
            // made stay and Made says how many.
            for (var i = 0; i < count; i++)
            {
                var (err, no) = await PelbeVanTransport.SaveTripAsync(await NewLoadTripAsync(o, v, date, qtyPerLoad, route, cs), user, branch, cs);
                if (err.Length > 0) return (made, done, (made > 0 ? $"Stopped after {made} trip(s): " : "") + err);
                made++;
                // After the first failed completion no more are tried, so the rest stay Open and
                // why keeps that first error. For example, 5 loads with the 3rd completion failing
                // give Made 5, Completed 2.
                if (why.Length == 0)
                {
                    var e = await PelbeVanTransport.SetTripStatusAsync(no, "Completed", "", false, cs);
                    if (e.Length == 0) done++; else why = e;
                }
            }
            return (made, done, why.Length > 0 ? "Left open (complete them on the Trips list): " + why : "");
        }

        // ── The screen's data ──────────────────────────────────────────────

        private static string Hm(DateTime? d) => d?.ToString("HH:mm", Inv) ?? "";

        private static async Task<DriverJobView> ViewAsync(TransportOrder o, TransportJobLink l, DateTime now, string cs)
        {
            var v = await PelbeVanTransport.GetVehicleAsync(l.VehicleId, cs);
            var settings = await PelbeVanTransport.LoadSettingsAsync(cs);

            // Only the newest 60 of the date are read. MyLoadsToday and the per-route counts are
            // therefore capped at 60.
            var sel = "SELECT `trip_no`, `start_time`, `end_time`, `status`, `loading_location`, `unloading_location` "
                    + "FROM `transport_trip` WHERE `order_no` = @o AND `vehicle_id` = @v AND `trip_date` = @d AND `status` <> 'Cancelled' ORDER BY `id` DESC LIMIT 60;";
            var today = await PelbeVanDb.MySQLSelectTAsync($@"{sel}",
                r => new DriverJobLoad(
                    PelbeVanDb.SafeStr(r, "trip_no"),
                    r["start_time"] is DBNull ? "" : Hm(Convert.ToDateTime(r["start_time"], Inv)),
                    r["end_time"] is DBNull ? "" : Hm(Convert.ToDateTime(r["end_time"], Inv)),
                    PelbeVanDb.SafeStr(r, "status"), "", o.HasManyRoutes ? PelbeVanDb.SafeStr(r, "loading_location") + " → " + PelbeVanDb.SafeStr(r, "unloading_location") : ""),
                cs, new Dictionary<string, object?> { ["@o"] = o.OrderNo, ["@v"] = l.VehicleId, ["@d"] = now.Date }) ?? new();

            // The current load must carry this link's key and is not limited to today. After a
            // renewal, a load opened under the old key no longer shows here.
            var current = await PelbeVanDb.MySQLStringAsync(
                "SELECT `trip_no` FROM `transport_trip` WHERE `order_no` = @o AND `vehicle_id` = @v AND `status` = 'Open' AND `end_time` IS NULL AND `moredetails`->>'$.JobKey' = @k ORDER BY `id` DESC LIMIT 1;",
                new Dictionary<string, object?> { ["@o"] = o.OrderNo, ["@v"] = l.VehicleId, ["@k"] = l.Key }, cs) ?? "";
            DriverJobLoad? cur = null;
            if (current.Length > 0)
            {
                // A current load from another day isn't in today's list, so its start time shows
                // as "".
                var row = today.FirstOrDefault(x => x.TripNo == current);
                cur = new(current, row?.Started ?? "", "", "Open", await PelbeVanTransportDriver.TokenAsync(current, false, cs, false), row?.Route ?? "");
            }

            // Math.Round uses banker's rounding: 12.5 planned shows as 12, and 13.5 as 14. With 20
            // planned and 7 done, Progress reads "7 of 20 loads done · about 13 to go".
            var planned = (int)Math.Round(o.PlannedLoads);
            var trip = v == null ? null : await PelbeVanTransport.TripDefaultsAsync(v, cs);
            return new()
            {
                Shop = SettingsModel._PelbevanSet?.ShopName ?? "",
                OrderNo = o.OrderNo, Customer = o.CustomerName, Site = o.Site, From = o.FromPlace, To = o.ToPlace,
                Material = o.MaterialName, Unit = o.MaterialUid.Length > 0 ? (o.Unit.Length > 0 ? o.Unit : "") : "", LoadQty = o.LoadQty,
                VehicleNo = l.VehicleNo, DriverName = v?.DriverName ?? "",
                PlannedLoads = planned, LoadsDone = o.LoadsDone, MyLoadsToday = today.Count,
                Progress = planned > 0 ? $"{o.LoadsDone} of {planned} loads done" + (o.LoadsDone < planned ? $" · about {planned - o.LoadsDone} to go" : "") : $"{o.LoadsDone} load(s) done",
                Status = o.Status,
                CanStart = cur == null && o.IsActive,
                ReadingLabel = trip != null && PelbeVanTransportDriver.UsesHourMeter(trip) ? "Hour meter" : "Odometer (" + settings.DistanceUnit + ")",
                LocationRequired = settings.DriverLocationRequired,
                Current = cur, Today = today,
                Routes = o.HasManyRoutes ? o.Routes.Select((x, i) => new DriverJobRoute(i, x.From, x.To, x.ProgressText, today.Count(d => d.Route == x.From + " → " + x.To))).ToList() : new(),
            };
        }

        /// <summary>Starts the next load, giving it the link's PIN when the link has one so the driver is
        /// not asked twice.</summary>
        private static async Task<string> StartLoadAsync(TransportOrder o, TransportJobLink l, double qty, double reading, int route, DateTime now, string cs,
            TransportStepPoint? point = null)
        {
            // The location check runs first, so nothing is saved when a required point is missing.
            if (point == null && (await PelbeVanTransport.LoadSettingsAsync(cs)).DriverLocationRequired)
                return "The office asks for your location with every step: turn on the phone's location (GPS), allow PelbeVan Trip to use it, and tap again.";
            var v = await PelbeVanTransport.GetVehicleAsync(l.VehicleId, cs);
            if (v == null) return "The vehicle was not found. Call the office.";
            if (qty < 0 || reading < 0) return "The quantity and the reading can't be negative.";
            if (o.HasManyRoutes && (route < 0 || route >= o.Routes.Count)) return "Pick the route of this load.";

            var t = await NewLoadTripAsync(o, v, now.Date, qty, route, cs);
            t.StartTime = now;
            // A reading of 0 means none was given and leaves both meters unset.
            if (reading > 0)
            {
                if (PelbeVanTransportDriver.UsesHourMeter(t)) t.HmrStart = reading; else t.StartOdo = reading;
            }
            var (err, no) = await PelbeVanTransport.SaveTripAsync(t, "Driver link", "", cs);
            if (err.Length > 0) return err;

            // The JobKey is how the driver's screen finds THIS vehicle's open load again.
            await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_trip` SET `moredetails` = JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.JobKey', @k) WHERE `trip_no` = @t;",
                new Dictionary<string, object?> { ["@k"] = l.Key, ["@t"] = no }, "", cs);
            // The start point is kept for the Start step.
            if (point != null) await TransportStepPoint.SaveAsync(no, "start", point, cs);
            // The trip gets the link's PIN so its own steps ask for the same one.
            return l.Pin.Length > 0 ? await PelbeVanTransportDriver.SetPinAsync(no, l.Pin, cs) : "";
        }

        /// <summary>Whether the trip is a job load.</summary>
        public static async Task<bool> IsJobTripAsync(string tripNo, string cs = "")
            => (await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`moredetails`->>'$.JobKey', '') FROM `transport_trip` WHERE `trip_no` = @t;", new Dictionary<string, object?> { ["@t"] = tripNo }, cs) ?? "").Length > 0;

        // ── The driver's page and its JSON API ─────────────────────────────

        /// <summary>The error payload the page shows as the message.</summary>
        internal static string drvErr(string m) => JsonConvert.SerializeObject(new { error = m }, PelbeVanTransportDriver.PageJson);

        /// <summary>The driver's job screen and its actions.</summary>
        public static async Task<(int Status, string Json)> HandleAsync(string method, string action, JObject? b, string token, DateTime now, string cs = "")
        {
            // A missing pin field is read as "".
            var (order, link, err, needPin) = await VerifyAsync(token, (string?)b?["pin"] ?? "", cs);
            if (needPin)
                return (401, JsonConvert.SerializeObject(new { error = err, needPin = true }, PelbeVanTransportDriver.PageJson));
            // 401 with needPin asks the page for a PIN. Every other refusal is 403.
            if (err.Length > 0 || order == null || link == null) return (403, drvErr(err.Length > 0 ? err : "This link is not valid."));

            // A missing or unparseable field reads as 0, and numbers use a dot as the decimal
            // separator. The route is cast to int, so 1.9 becomes 1.
            double Num(string k) => b?[k] is { } v && double.TryParse((v as JValue)?.ToString(Inv), NumberStyles.Float, Inv, out var n) ? n : 0;

            // "job" refreshes the screen; "load" starts the next load on the vehicle the link was sent for.
            var endpoint = (action ?? "").Trim('/').ToLowerInvariant();
            // The method must arrive in upper case. Only the action is lower-cased.
            switch ((method, endpoint))
            {
                case ("POST", "load"):
                {
                    var job = await ViewAsync(order, link, now, cs);
                    // With a load already open, a repeated "load" returns the screen instead of
                    // filing a second trip.
                    if (job.Current != null) return (200, JsonConvert.SerializeObject(job, PelbeVanTransportDriver.PageJson));
                    var e = await StartLoadAsync(order, link, Num("qty"), Num("reading"), (int)Num("route"), now, cs, TransportStepPoint.From(b, now));
                    if (e.Length > 0) return (409, drvErr(e));
                    // The order is read again so the screen reflects the new trip. If that read
                    // fails, the order already in hand is used.
                    return (200, JsonConvert.SerializeObject(await ViewAsync(await PelbeVanTransportOrders.GetAsync(order.Id, cs) ?? order, link, now, cs), PelbeVanTransportDriver.PageJson));
                }
                case ("GET" or "POST", "job"):
                    // "job" falls through to the plain screen below.
                    break;
                // A job link doesn't serve the single-trip actions.
                case (_, "trip" or "stamp" or "pod" or "expense"):
                    return (409, drvErr("This is a link for a whole job, and this copy of PelbeVan Trip is too old to open it. Reload the page (or close and open the app) to update it, then open the link again."));
                default: return (404, drvErr("Not found."));
            }
            return (200, JsonConvert.SerializeObject(await ViewAsync(order, link, now, cs), PelbeVanTransportDriver.PageJson));
        }
    }
}

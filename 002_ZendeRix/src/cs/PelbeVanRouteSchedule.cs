/*
 * Plans deliveries per day and route. OpenOrdersAsync reads each open order once, with a delivery
 * day and the raw route value from its customer. ListAsync matches those values to the routes this
 * outlet sees and merges them with the saved `route_schedule` rows into one row per day and route.
 * OrdersAsync lists one route's orders, LoadLinesAsync turns a route day's orders into load
 * quantities less the van's stock, and SaveAsync upserts a day's plan. Each call reads the
 * database afresh and keeps no state between calls.
 */
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Route day planning (`route_schedule`, one row per day and route): the open sales orders
    /// (not converted, not disabled) grouped by their delivery day (Orderx.OrderDate, else the
    /// order date) and their customer's route, the van and status saved for each route day, and
    /// what a van must load for a day.
    /// </summary>
    public static class PelbeVanRouteSchedule
    {
        /// <summary>
        /// One open order as the query returns it; Route is still the customer's raw route value,
        /// not yet matched by RouteOf.
        /// </summary>
        private sealed record OpenOrder(string InvoiceNo, string CustomerId, string Customer, double Amount, DateTime Day, string Route);

        private static async Task<List<OpenOrder>> OpenOrdersAsync(DateTime from, DateTime to)
        {
            // The inner query sums GTotal per InvoiceNo over the branch's lines that are not
            // disabled and whose refinvoice is '', 'Edit' or 'delete1'. Day is the first ten
            // characters of the saved Orderx.OrderDate read as yyyy-MM-dd, else the earliest line
            // date. Route is cusmores.Rout from valid customer JSON, else ''. The period filter
            // tests this derived day, so an order placed before the period but due for delivery
            // inside it is listed.
            string sql =
                "SELECT x.`InvoiceNo`, x.`Cosid`, x.`CosName`, x.`Amount`, x.`Day`, x.`Route` FROM (" +
                " SELECT o.`InvoiceNo`, o.`Cosid`, o.`CosName`, o.`Amount`," +
                "  COALESCE(STR_TO_DATE(LEFT(m.`Deliv`, 10), '%Y-%m-%d'), o.`OrdDate`) AS 'Day'," +
                "  COALESCE(CASE WHEN JSON_VALID(c.`moredetails`) THEN c.`moredetails`->>'$.cusmores.Rout' ELSE NULL END, '') AS 'Route'" +
                " FROM (SELECT s.`InvoiceNo`, MAX(s.`Cosid`) AS 'Cosid', MAX(s.`CosName`) AS 'CosName', ROUND(SUM(s.`GTotal`), 2) AS 'Amount', MIN(DATE(s.`Date`)) AS 'OrdDate'" +
                "   FROM `orders` s WHERE COALESCE(s.`BillStatus`, '') != 'Disable' AND COALESCE(s.`refinvoice`, '') IN ('', 'Edit', 'delete1')" +
                PelbeVanBranchScope.ReportAnd("s.`outlet_id`") + " GROUP BY s.`InvoiceNo`) o" +
                " LEFT JOIN (SELECT `RefNo`, MAX(CASE WHEN JSON_VALID(`MoreDetails`) THEN `MoreDetails`->>'$.Orderx.OrderDate' ELSE NULL END) AS 'Deliv'" +
                "   FROM `moredetails` WHERE `Table` = 'orders' GROUP BY `RefNo`) m ON m.`RefNo` = o.`InvoiceNo`" +
                " LEFT JOIN `customer` c ON " + PelbeVanDb.CollateUnicode("c.`id`") + " = o.`Cosid`) x" +
                " WHERE x.`Day` BETWEEN @from AND @to ORDER BY x.`Day`, x.`InvoiceNo`;";
            // A null Day falls back to the period's first day. A null result from the helper
            // becomes an empty list, so callers never see null.
            return await PelbeVanDb.MySQLSelectTAsync(sql, r => new OpenOrder(
                    PelbeVanDb.SafeStr(r, "InvoiceNo"), PelbeVanDb.SafeStr(r, "Cosid"), PelbeVanDb.SafeStr(r, "CosName"),
                    ZendeRixHelper.ToDouble(r["Amount"]), r.IsDBNull(r.GetOrdinal("Day")) ? from.Date : r.GetDateTime("Day").Date,
                    PelbeVanDb.SafeStr(r, "Route")),
                parameters: new Dictionary<string, object?> { ["@from"] = from.ToString("yyyy-MM-dd"), ["@to"] = to.ToString("yyyy-MM-dd") })
                ?? new List<OpenOrder>();
        }

        /// <summary>The routes this outlet sees.</summary>
        private static async Task<List<RoutModelList.RoutModelSingle>> RoutesAsync()
        {
            var list = new RoutModelList();
            await list.LoadFromDB();
            // Only routes whose outlet the branch scope shows are kept. An order whose route
            // belongs to another outlet then matches nothing and falls into the "" group.
            return list.RouteListV2.Where(r => PelbeVanBranchScope.RouteVisible(r.outlet)).ToList();
        }

        /// <summary>The route a customer's route value (its id, or its name on older customers) names; null = no route.</summary>
        private static RoutModelList.RoutModelSingle? RouteOf(string value, List<RoutModelList.RoutModelSingle> routes)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // The id match is exact and wins first; the name match trims the value and ignores
            // case. For example, " north " finds a route named "North" when no route has that id.
            return routes.FirstOrDefault(r => r.id == value)
                ?? routes.FirstOrDefault(r => string.Equals(r.name, value.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The route days of the period: one row per day and route with open orders or a saved
        /// plan, and one "no route" row per day for orders of customers without a route.
        /// </summary>
        public static async Task<List<RouteScheduleRow>> ListAsync(DateTime from, DateTime to)
        {
            // Swapping a reversed range means a call with from after to still returns the same
            // days.
            if (to < from) (from, to) = (to, from);
            var routes = await RoutesAsync();
            var orders = await OpenOrdersAsync(from, to);

            // These are the saved plans of the period. Van is read with Convert.ToInt32, so a
            // saved row needs a non-null van_id.
            var saved = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `sched_date`, `route_id`, `van_id`, `status`, `transfer_no`, `note` FROM `route_schedule` WHERE `sched_date` BETWEEN @from AND @to;",
                r => (Day: r.GetDateTime("sched_date").Date, Route: PelbeVanDb.SafeStr(r, "route_id"), Van: Convert.ToInt32(r["van_id"]),
                      Status: PelbeVanDb.SafeStr(r, "status"), Transfer: PelbeVanDb.SafeStr(r, "transfer_no"), Note: PelbeVanDb.SafeStr(r, "note")),
                parameters: new Dictionary<string, object?> { ["@from"] = from.ToString("yyyy-MM-dd"), ["@to"] = to.ToString("yyyy-MM-dd") })
                ?? new();

            var rows = new List<RouteScheduleRow>();
            // Orders are grouped by day and matched route id. Orders with no route, or a route
            // value that matches nothing, share the key (day, "").
            var byKey = orders.GroupBy(o => (o.Day, Id: RouteOf(o.Route, routes)?.id ?? "")).ToDictionary(g => g.Key, g => g.ToList());

            // The keys are the order groups plus saved plans whose route is still visible. A saved
            // day without open orders therefore still shows, with 0 orders, and plans of hidden
            // routes are dropped.
            foreach (var key in byKey.Keys.Union(saved.Where(s => routes.Any(r => r.id == s.Route)).Select(s => (s.Day, Id: s.Route))).Distinct())
            {
                var list = byKey.TryGetValue(key, out var l) ? l : new List<OpenOrder>();
                var route = routes.FirstOrDefault(r => r.id == key.Id);
                // plan is a value tuple, so with no saved row it is the default: Van 0 and null
                // strings. That is why the fields below fall back with ?? and IsNullOrEmpty.
                var plan = saved.FirstOrDefault(s => s.Day == key.Day && s.Route == key.Id);
                // The no-route row never takes a van or a saved status; it always reads van 0 and
                // "planned".
                bool noRoute = string.IsNullOrEmpty(key.Id);
                rows.Add(new RouteScheduleRow
                {
                    Date = key.Day,
                    RouteId = key.Id,
                    RouteName = noRoute ? "No route" : route?.name ?? key.Id,
                    IsNoRoute = noRoute,
                    VanId = noRoute ? 0 : plan.Van,
                    Status = noRoute || string.IsNullOrEmpty(plan.Status) ? "planned" : plan.Status,
                    TransferNo = plan.Transfer ?? "",
                    Note = plan.Note ?? "",
                    Orders = list.Count,
                    Amount = Math.Round(list.Sum(o => o.Amount), 2)
                });
            }
            // Rows are sorted by date, then routed rows before the no-route row (false sorts
            // before true), then by route name ignoring case.
            return rows.OrderBy(r => r.Date).ThenBy(r => r.IsNoRoute).ThenBy(r => r.RouteName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The open orders of the period on one route (routeId "" = customers without a route),
        /// narrowed by <paramref name="search"/> (order number or customer, any case).
        /// </summary>
        public static async Task<List<RouteScheduleOrder>> OrdersAsync(DateTime from, DateTime to, string search, string routeId)
        {
            if (to < from) (from, to) = (to, from);
            var routes = await RoutesAsync();
            search = (search ?? "").Trim();
            // A null routeId counts as "", which selects customers without a matched route. Search
            // matches anywhere in the order number or customer name. For example, "00" finds
            // "INV-1004".
            return (await OpenOrdersAsync(from, to))
                .Where(o => (RouteOf(o.Route, routes)?.id ?? "") == (routeId ?? ""))
                .Where(o => search.Length == 0
                            || o.InvoiceNo.Contains(search, StringComparison.OrdinalIgnoreCase)
                            || o.Customer.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(o => new RouteScheduleOrder
                {
                    InvoiceNo = o.InvoiceNo,
                    DeliveryDate = o.Day,
                    CustomerId = o.CustomerId,
                    Customer = o.Customer,
                    RouteId = routeId ?? "",
                    Amount = o.Amount
                })
                .ToList();
        }

        /// <summary>
        /// What the van must load for a route day: each item of the day's orders with the quantity
        /// ordered, what the van's stock location already holds, and the shortfall as the load.
        /// </summary>
        public static async Task<List<RouteLoadLine>> LoadLinesAsync(DateTime date, string routeId, int vanId)
        {
            // Reusing OrdersAsync for the single day applies the same open-order, branch and
            // route-matching rules as the schedule.
            var orders = await OrdersAsync(date, date, "", routeId);
            if (orders.Count == 0) return new List<RouteLoadLine>();

            var p = new Dictionary<string, object?>();
            var names = new List<string>();
            // One parameter per order keeps the IN list parameterised; three orders give "IN
            // (@i0,@i1,@i2)". The early return above prevents an empty IN ().
            for (int i = 0; i < orders.Count; i++)
            {
                p["@i" + i] = orders[i].InvoiceNo;
                names.Add("@i" + i);
            }
            // Quantities are summed per item across the day's orders. Buying price comes from the
            // item master or 0; selling price comes from the item master, else the line price.
            var needed = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT s.`ItemID`, MAX(s.`Item`) AS 'Item', SUM(s.`Qty`) AS 'Qty', MAX(COALESCE(i.`BuyingPrice`, 0)) AS 'BuyingPrice', MAX(COALESCE(i.`SellingPrice`, s.`Price`)) AS 'SellingPrice' " +
                "FROM `orders` s LEFT JOIN `items` i ON i.`UID` = s.`ItemID` " +
                $"WHERE s.`InvoiceNo` IN ({string.Join(",", names)}) AND COALESCE(s.`BillStatus`, '') != 'Disable' GROUP BY s.`ItemID` ORDER BY MAX(s.`Item`);",
                r => (Id: PelbeVanDb.SafeStr(r, "ItemID"), Name: PelbeVanDb.SafeStr(r, "Item"), Qty: ZendeRixHelper.ToDouble(r["Qty"]),
                      Buy: ZendeRixHelper.ToDouble(r["BuyingPrice"]), Sell: ZendeRixHelper.ToDouble(r["SellingPrice"])),
                parameters: p) ?? new();

            var inVan = new Dictionary<string, double>();
            // Van stock is read only when a van is chosen and its branch record has a main
            // location. Otherwise inVan stays empty and every line loads its full need.
            if (vanId > 0 && await PelbeVanBranches.GetAsync(vanId) is { MainLocationId: > 0 } van)
                inVan = await PelbeVanVanStock.StockAtAsync(van.MainLocationId.ToString(), needed.Select(n => n.Id));

            // Lines with no item id or a total quantity of zero or less are skipped.
            return needed.Where(n => n.Qty > 0 && !string.IsNullOrEmpty(n.Id)).Select(n =>
            {
                // Negative stock counts as none held, so it never raises the load.
                double have = inVan.TryGetValue(n.Id, out var h) ? Math.Max(0, h) : 0;
                return new RouteLoadLine
                {
                    ItemId = n.Id,
                    ItemName = n.Name,
                    Needed = n.Qty,
                    InVan = have,
                    BuyingPrice = n.Buy,
                    SellingPrice = n.Sell,
                    Load = Math.Max(0, Math.Round(n.Qty - have, 3))
                };
            }).ToList();
        }

        /// <summary>
        /// Saves a route day's van, status and note (one row per day and route); the transfer
        /// number is kept unless a new one is given.
        /// </summary>
        public static async Task<bool> SaveAsync(DateTime date, string routeId, int vanId, string status, string note, string transferNo = "")
        {
            // The no-route row has no route id, so it cannot be saved and the call returns false.
            if (string.IsNullOrEmpty(routeId)) return false;
            // A login user id that is not numeric is stored as NULL.
            int? user = int.TryParse(PelbevanPref._runtime?.LoginData?.userId, out var u) ? u : null;
            // An existing row for the same key is updated in place. Van, status and note always
            // take the new values. outlet_id and created_by stay as first inserted. A blank
            // transferNo keeps the saved transfer number.
            return await PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO `route_schedule` (`sched_date`, `route_id`, `van_id`, `status`, `transfer_no`, `note`, `outlet_id`, `created_by`, `updated_by`) " +
                "VALUES (@d, @r, @v, @s, @t, @n, @o, @u, @u) " +
                "ON DUPLICATE KEY UPDATE `van_id` = VALUES(`van_id`), `status` = VALUES(`status`), `note` = VALUES(`note`), " +
                "`transfer_no` = IF(VALUES(`transfer_no`) = '', `transfer_no`, VALUES(`transfer_no`)), `updated_by` = VALUES(`updated_by`);",
                new Dictionary<string, object?>
                {
                    ["@d"] = date.ToString("yyyy-MM-dd"),
                    ["@r"] = routeId,
                    ["@v"] = vanId,
                    ["@s"] = status ?? "planned",
                    ["@t"] = transferNo ?? "",
                    ["@n"] = note ?? "",
                    ["@o"] = PelbeVanBranchScope.CurrentBranchId,
                    ["@u"] = user
                });
        }
    }
}

/*
 * Builds the JSON bodies for three point-of-sale endpoints: a floor plan with the live state of
 * each table, the sellable menu, and setting an item's favourite flag. FloorPlan reads the stored
 * floor layout and the open orders' booked tables, then generates every table and marks it
 * occupied, reserved or available. Menu reads category names, category discounts, main-category
 * groupings and a saved display order, then maps each sellable item row to a priced entry through
 * the private parsing helpers below. MenuFavoriteEndpoint confirms that the product exists before
 * it writes the flag into the item's stored JSON. Each endpoint returns a status code together
 * with a body.
 */
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Net.Sockets;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    public static partial class PwaApiServer
    {
        /// <summary>
        /// Open orders are gathered into a map keyed by "floor:table", using the floor id that is
        /// stored in the order's details. Each generated table is then looked up in that map by the
        /// same key. For example, an order with Flr "2" and Tables ["T3","M1"] occupies "2:T3" and
        /// "2:M1".
        /// </summary>
        private static async Task<(int Status, string Body)> FloorPlan()
        {
            string floorJson = await ScalarAsync(OutletFloors.SelectSql());
            // The comparison ignores case, so a booked key "2:t3" still matches the generated key
            // "2:T3".
            Dictionary<string, ActiveTableInfo> occupied = new Dictionary<string, ActiveTableInfo>(StringComparer.OrdinalIgnoreCase);
            // Totals are summed per invoice. Disabled orders, orders marked as deleted and orders
            // without a floor are left out, so only tables that can be placed on a floor are
            // counted.
            foreach (var row in await QueryAsync(
                "SELECT o.`InvoiceNo`, SUM(o.`GTotal`) AS Amt, " +
                "COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','') AS Flr, " +
                "COALESCE(m.`MoreDetails`->>'$.Orderx.BookingTables','[]') AS Tables " +
                "FROM `orders` o LEFT OUTER JOIN `moredetails` m " +
                "ON o.`InvoiceNo`=m.`RefNo` AND o.`invoicetype`=m.`mode` AND m.`Table`='orders' " +
                "WHERE o.`BillStatus` != 'Disable' " +
                "AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete') " +
                "AND COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','') != '' " +
                PelbeVanBranchScope.And("o.`outlet_id`") +
                " GROUP BY o.`InvoiceNo`, Flr, Tables;",
                r => new
                {
                    OrderId = S(r, "InvoiceNo"),
                    Amount = D(r, "Amt"),
                    Floor = S(r, "Flr"),
                    Tables = S(r, "Tables")
                }))
            {
                List<string> bookedTables;
                // A missing or malformed table list counts as no tables, so one bad row cannot
                // fail the whole response.
                try { bookedTables = JsonConvert.DeserializeObject<List<string>>(row.Tables) ?? new List<string>(); } catch { bookedTables = new List<string>(); }
                // When two orders book the same table, the indexer overwrites the entry, so the
                // order read later wins.
                foreach (string key in bookedTables)
                    occupied[row.Floor + ":" + key] = new ActiveTableInfo { OrderId = row.OrderId, Amount = row.Amount };
            }
            // Reservations and service states are loaded once here and then looked up for each
            // generated table.
            var reservations = await TableReservationHelper.LoadActiveAsync();
            Dictionary<string, TableServiceHelper.TableServiceState> services = await TableServiceHelper.LoadAllAsync();
            var floors = new List<object>();
            var zones = new List<object>();
            var tables = new List<object>();
            // With no organisation rules or POS settings, there are no dine-in types, and every
            // table gets an empty dineInOrderTypes list.
            var dineIn = PelbevanPref._orgRules?.POS?.DineInOrderTypes ?? new List<PosOrderTypeItem>();
            var dineInOrderTypes = dineIn.Select(t => new { key = t.Key, label = string.IsNullOrWhiteSpace(t.DisplayName) ? t.Key : t.DisplayName, symbol = t.Symbol }).ToList();
            var posTypes = PelbevanPref._orgRules?.POS;
            // The takeaway types are all configured order types that the POS settings do not class
            // as dine-in.
            var takeawayOrderTypes = (posTypes?.OrderTypeList ?? Enumerable.Empty<PosOrderTypeItem>())
                .Where(t => !posTypes.IsDineInOrderType(t.Key))
                .Select(t => new { key = t.Key, label = string.IsNullOrWhiteSpace(t.DisplayName) ? t.Key : t.DisplayName, symbol = t.Symbol })
                .ToList();
            JArray floorPlan;
            // Blank or unparseable stored layout text becomes an empty plan rather than an error.
            try { floorPlan = JArray.Parse(string.IsNullOrWhiteSpace(floorJson) ? "[]" : floorJson); }
            catch { floorPlan = new JArray(); }
            // When nothing is stored and the outlet has no plan of its own, one default floor
            // "Main" with 12 plain tables is used.
            if (floorPlan.Count == 0 && !OutletFloors.IsOwnPlan)
                floorPlan.Add(new JObject { ["Id"] = 1, ["FloorName"] = "Main", ["TableNo"] = 12, ["MajlisNo"] = 0, ["HutNo"] = 0 });
            int floorIndex = 0;
            foreach (JObject floor in floorPlan.OfType<JObject>())
            {
                // A floor without an Id gets its 1-based position instead. Array entries that are
                // not objects are skipped and do not advance floorIndex, so the third object floor
                // becomes "3".
                string floorId = floor["Id"]?.ToString() ?? (floorIndex + 1).ToString();
                string floorName = (string)floor["FloorName"];
                if (string.IsNullOrWhiteSpace(floorName)) floorName = "Floor " + floorId;
                floors.Add(new { id = floorId, label = floorName, sortOrder = floorIndex++ });
                // TableNames maps generated ids such as "T3" to display names. A blank or missing
                // name keeps the id.
                JObject rename = floor["TableNames"] as JObject;
                // Each floor can hold three kinds of table, each with its own id prefix, shape and
                // seat count. The counts come from the floor's fields, and a missing count is 0,
                // so that kind gets no zone at all.
                foreach (var mix in new[]
                {
                    new { Prefix = "T", Label = "Tables", Count = (int?)floor["TableNo"] ?? 0, Shape = "square", Seats = 4 },
                    new { Prefix = "M", Label = "Majlis", Count = (int?)floor["MajlisNo"] ?? 0, Shape = "rect", Seats = 8 },
                    new { Prefix = "H", Label = "Huts", Count = (int?)floor["HutNo"] ?? 0, Shape = "round", Seats = 6 }
                })
                {
                    if (mix.Count <= 0) continue;
                    // A zone id joins the floor id and the prefix, so tables on floor "1" fall in
                    // zone "1-T".
                    string zoneId = floorId + "-" + mix.Prefix;
                    zones.Add(new { id = zoneId, floorId = floorId, label = mix.Label });
                    for (int index = 1; index <= mix.Count; index++)
                    {
                        // Numbering restarts at 1 for each kind on each floor, so "T1" and "M1"
                        // can sit on the same floor.
                        string tableId = mix.Prefix + index;
                        string name = rename?[tableId]?.ToString();
                        if (string.IsNullOrWhiteSpace(name)) name = tableId;
                        string key = floorId + ":" + tableId;
                        // TryGetValue leaves active null for a table with no open order.
                        ActiveTableInfo active; occupied.TryGetValue(key, out active);
                        TableReservationHelper.TableReservation reservation = TableReservationHelper.ForTable(reservations, floorId, tableId, name);
                        // Tables are laid out five to a row. x = 8 + (pos % 5) * 19 and y = 10 +
                        // (pos / 5) * 22, with y capped at 88. Table 7 (pos 6) lands at x 27, y
                        // 32. Table 21 (pos 20) would reach y 98 and is held at 88, so rows from
                        // the fifth on overlap.
                        int pos = index - 1;
                        // An open order outranks a reservation, so a reserved table that already
                        // has an order shows as "Occupied".
                        tables.Add(new
                        {
                            id = key, floorId = floorId, zoneId = zoneId, tableName = name, seats = mix.Seats,
                            status = active != null ? "Occupied" : reservation != null ? "Reserved" : "Available",
                            activeOrderId = active?.OrderId, activeAmount = (double?)active?.Amount,
                            positionX = 8 + (pos % 5) * 19, positionY = Math.Min(88, 10 + (pos / 5) * 22), shape = mix.Shape,
                            service = ServiceDto(services, key), reservation = ReservationDto(reservation),
                            dineInOrderTypes = dineIn.Where(t => TableOrderTypeSelection.IsSelectableForDineIn(key, t.Key)).Select(t => t.Key).ToArray()
                        });
                    }
                }
            }
            // The order types are sent alongside the layout, so one response has all the client
            // needs to start an order.
            return Ok(new { floors, zones, tables, dineInOrderTypes, takeawayOrderTypes });
        }

        /// <summary>
        /// The category list and the item list are built separately. Item rows link back to
        /// categories through the "cat-N" ids assigned below.
        /// </summary>
        private static async Task<(int Status, string Body)> Menu()
        {
            // These are the distinct trimmed category names of sellable, non-disabled items,
            // sorted. A blank name becomes "General" further down.
            List<string> catRows = await QueryAsync(
                "SELECT DISTINCT TRIM(`Category`) AS Cat FROM `items` " +
                "WHERE `isSale` <> 'false' AND COALESCE(`v`,'') <> 'dis'" + PelbeVanBranchScope.MasterAnd("items", "`outlet_id`") + " ORDER BY Cat;",
                r => S(r, "Cat"));

            // A blank category name is skipped. If the same name appears twice, the last row read
            // wins.
            Dictionary<string, double> catDiscounts = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in await QueryAsync(
                "SELECT TRIM(`Category`) AS Cat,`Discount` FROM `category`;",
                r => new { Cat = S(r, "Cat"), Discount = D(r, "Discount") }))
            {
                if (!string.IsNullOrWhiteSpace(pair.Cat)) catDiscounts[pair.Cat] = pair.Discount;
            }

            // For each department, this holds its distinct main-category names in first-seen
            // order, with case ignored. Items with a blank category are grouped under "General".
            var mainsByDept = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in await QueryAsync(
                "SELECT DISTINCT TRIM(`Category`) AS Cat,TRIM(`main`) AS MainCat FROM `items` " +
                "WHERE `isSale` <> 'false' AND COALESCE(`v`,'') <> 'dis' AND COALESCE(TRIM(`main`),'') <> ''" + PelbeVanBranchScope.MasterAnd("items", "`outlet_id`") + ";",
                r => new { Cat = S(r, "Cat"), MainCat = S(r, "MainCat") }))
            {
                string catKey = string.IsNullOrWhiteSpace(pair.Cat) ? "General" : pair.Cat;
                if (!mainsByDept.TryGetValue(catKey, out List<string> mains)) mainsByDept[catKey] = mains = new List<string>();
                if (!mains.Contains(pair.MainCat, StringComparer.OrdinalIgnoreCase)) mains.Add(pair.MainCat);
            }

            // Any failure here, or text that is not valid JSON, leaves savedMainOrder null, and
            // the database order is used instead.
            Dictionary<string, List<string>> savedMainOrder = null;
            try
            {
                string orderRow = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='RestaurantPosCategoryOrder' LIMIT 1;", "");
                if (ZendeRixHelper.IsValidJson(orderRow))
                    savedMainOrder = JObject.Parse(orderRow)["SubCategories"]?.ToObject<Dictionary<string, List<string>>>();
            }
            catch { }

            var categories = new List<object>();
            Dictionary<string, string> catIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int sortOrder = 0;
            // Ids follow the order of first appearance. Because a blank name and a literal
            // "General" both map to "General", only the first of them gets an entry. Rows "",
            // "Drinks", "General" give General = cat-1 and Drinks = cat-2, and the third row is
            // skipped.
            foreach (string raw in catRows)
            {
                string label = string.IsNullOrWhiteSpace(raw) ? "General" : raw;
                if (catIds.ContainsKey(label)) continue;
                string catId = "cat-" + (sortOrder + 1);
                catIds[label] = catId;
                double discount;
                // A category with no row in the category table gets a discount of 0.
                // OrderDeptMains is a local function declared below; it runs here, once
                // savedMainOrder has been loaded.
                categories.Add(new { id = catId, label = label, sortOrder = sortOrder++, discount = catDiscounts.TryGetValue(label, out discount) ? discount : 0.0, mains = OrderDeptMains(label) });
            }

            string MainCategoryLabel(string value)
            {
                return string.IsNullOrWhiteSpace(value) ? "General" : value.Trim();
            }

            string[] OrderDeptMains(string deptLabel)
            {
                return DisplayMainsFor(deptLabel, mainsByDept.TryGetValue(deptLabel, out List<string> deptMains) ? deptMains : new List<string>());
            }

            // Saved names come first, in their saved order. Only names that are present in dbMains
            // are kept, each once. The remaining database names follow in database order. With
            // saved ["Pizza","Pasta","Old"] and database ["Pasta","Salad","Pizza"], the result is
            // Pizza, Pasta, Salad.
            string[] DisplayMainsFor(string catLabel, List<string> dbMains)
            {
                List<string> ordered = new List<string>();
                string catKey = catLabel ?? "";
                string savedKey = null;
                if (savedMainOrder != null)
                {
                    // An exact key match is tried first. If none exists, the first saved key that
                    // matches with case ignored is used.
                    if (savedMainOrder.ContainsKey(catKey)) savedKey = catKey;
                    else savedKey = savedMainOrder.Keys.FirstOrDefault(key => string.Equals(key ?? "", catKey, StringComparison.OrdinalIgnoreCase));
                }

                if (!string.IsNullOrWhiteSpace(savedKey))
                {
                    HashSet<string> dbSet = new HashSet<string>(dbMains, StringComparer.OrdinalIgnoreCase);
                    HashSet<string> emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    List<string> savedNames = savedMainOrder[savedKey] ?? new List<string>();
                    if (savedNames.Count > 0)
                    {
                        foreach (string name in savedNames)
                        {
                            // Saved names are trimmed the same way as database names, so " Pizza "
                            // still matches "Pizza".
                            string label = MainCategoryLabel(name);
                            if (!dbSet.Contains(label) || !emitted.Add(label)) continue;
                            ordered.Add(label);
                        }
                        foreach (string name in dbMains)
                            if (!emitted.Contains(name)) ordered.Add(name);
                    }
                }

                // This path is taken when there is no saved entry or the saved list is empty. The
                // database names are then returned as they are, with duplicates dropped.
                if (ordered.Count == 0)
                {
                    HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string name in dbMains)
                        if (seen.Add(name)) ordered.Add(name);
                }
                return ordered.ToArray();
            }

            // The JSON fields are read only when moredetails is valid JSON. Otherwise the defaults
            // apply: not favourite, empty sub-category, variant and image lists, and no image
            // file. Rows come back sorted by name.
            List<object> seededChildren = await QueryAsync(
                "SELECT `UID`,`Name`,TRIM(`Category`) AS Cat,TRIM(COALESCE(`main`,'')) AS MainCat,TRIM(COALESCE(`sub`,'')) AS SubCat,`SellingPrice`,`VAT`,`i`,`code`,`plu`,`Description`,`isSale`,`Disc`, " +
                "COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.StockDetails.fav' END,'false') AS Fav, " +
                "COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->'$.SCat' END,'[]') AS SCat, " +
                "COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->'$.CodeAdvList' END,'[]') AS ChildList, " +
                "COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.img.Fname' END,'') AS ImgFile, " +
                "COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->'$.img.url' END,'[]') AS ImgUrls " +
                "FROM `items` WHERE `isSale` <> 'false' AND COALESCE(`v`,'') <> 'dis'" + PelbeVanBranchScope.MasterAnd("items", "`outlet_id`") + " ORDER BY `Name`;",
                (Func<MySqlDataReader, object>)(r =>
                {
                    string deptLabel = ItemDepartmentLabel(S(r, "Cat"));
                    string mainLabel = MainCategoryLabel(S(r, "MainCat"));
                    string subLabel = MainCategoryLabel(S(r, "SubCat"));
                    List<string> parsedSubs = ParseSubCategoryList(S(r, "SCat"));
                    // The SCat names are used for search when there are any. Otherwise the sub
                    // column is used, unless it is blank. An item with no SCat entries and sub
                    // "Spicy" gets subs ["Spicy"].
                    string[] searchSubs = parsedSubs.Count == 0 && subLabel != "General" ? new[] { subLabel } : parsedSubs.ToArray();
                    double dbVat = ParseDouble(S(r, "VAT"));
                    bool incTax = ParseBool(S(r, "i"));
                    // For a VAT-inclusive item, the stored rate is used exactly as stored. For
                    // other items, a rate of zero or below becomes 0 and the rest is rounded to
                    // four places.
                    double itemVat = incTax ? dbVat : ItemTaxRatePercent(dbVat);
                    var priceRes = PosOrderPricingHelper.ResolveRetailRowPrice(
                        S(r, "UID"),
                        ParseDouble(S(r, "SellingPrice")),
                        dbVat,
                        incTax,
                        ParseDouble(S(r, "Disc")));
                    var variants = ParseItemVariants(S(r, "ChildList"), S(r, "Name"), itemVat, incTax);
                    var itemAddons = ParseItemAddons(S(r, "SCat"), itemVat);
                    // An item whose department is not in the category list keeps its department
                    // label as its category, instead of a "cat-N" id.
                    return new
                    {
                        id = S(r, "UID"),
                        name = S(r, "Name"),
                        category = catIds.TryGetValue(deptLabel, out string knownCat) ? knownCat : deptLabel,
                        dept = deptLabel,
                        main = mainLabel,
                        sub = subLabel,
                        subs = searchSubs,
                        price = priceRes.BasePrice,
                        originalPrice = priceRes.OriginalBasePrice,
                        displayPrice = priceRes.DisplayPrice,
                        displayVariants = variants,
                        displayAddons = itemAddons,
                        discountPercent = priceRes.DiscountPercent,
                        taxRate = itemVat,
                        productTaxRate = ItemTaxRatePercent(dbVat),
                        tax = incTax ? ZendeRixHelper.SplitAmountToNetAndTax(Math.Round(priceRes.BasePrice, 2), itemVat, 2)[1] : Math.Round(priceRes.BasePrice * itemVat / 100.0, 2),
                        vatInclusive = incTax,
                        favorite = ParseBool(S(r, "Fav")),
                        plu = S(r, "plu"),
                        barcode = S(r, "code"),
                        description = S(r, "Description"),
                        department = deptLabel,
                        image = HasJsonImage(S(r, "ImgUrls")) || !string.IsNullOrWhiteSpace(S(r, "ImgFile"))
                    };
                }));
            // The list holds one entry per item row. Variants and add-ons are nested inside each
            // item, not listed separately.
            return Ok(new { categories, items = seededChildren });
        }

        /// <summary>
        /// Variants are read from the item's CodeAdvList. A row counts only if IsChild is not false
        /// (a missing IsChild counts as a child) and isVariant is not true. It also needs a code
        /// and a name, and each code is kept once, with case ignored. Any exception drops all
        /// variants, not just the bad row.
        /// </summary>
        private static object[] ParseItemVariants(string childJson, string parentName, double itemVat, bool incTax)
        {
            if (string.IsNullOrWhiteSpace(childJson) || !ZendeRixHelper.IsValidJson(childJson)) return Array.Empty<object>();
            try
            {
                var list = new List<object>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (JObject row in JArray.Parse(childJson).OfType<JObject>())
                {
                    if (!((bool?)row["IsChild"] ?? true)) continue;
                    if (((bool?)row["isVariant"] ?? false)) continue;
                    string code = ((string)row["Code"] ?? "").Trim();
                    string name = ((string)row["Name"] ?? "").Trim();
                    if (code.Length == 0 || name.Length == 0 || !seen.Add(code)) continue;
                    double rowTax = (double?)row["tax"] ?? 0.0;
                    // A variant with no tax of its own takes the item's rate.
                    if (rowTax <= 0.0) rowTax = itemVat;
                    double raw = (double?)row["price"] ?? 0.0;
                    // An exclusive price is grossed up: price 10 at 5% gives 10.5. Inclusive
                    // prices, and rows whose rate is still 0, are used unchanged.
                    double gross = incTax || rowTax <= 0.0 ? raw : raw * (1.0 + rowTax / 100.0);
                    list.Add(new { code, label = VariantLabel(name, parentName, (string)row["size"] ?? ""), price = Math.Round(gross, 2) });
                }
                return list.ToArray();
            }
            catch { return Array.Empty<object>(); }
        }

        /// <summary>
        /// The parent's name is stripped from the front of the child's name, along with spaces and
        /// separator characters. Parent "Latte" and child "Latte - Large" give "Large". If nothing
        /// is left, as with "Latte -", the size is used, and if the size is blank too, the full
        /// child name.
        /// </summary>
        private static string VariantLabel(string childName, string parentName, string size)
        {
            string label = childName;
            parentName = (parentName ?? "").Trim();
            if (parentName.Length > 0 && childName.Length > parentName.Length && childName.StartsWith(parentName, StringComparison.OrdinalIgnoreCase))
                label = childName.Substring(parentName.Length).Trim(' ', '-', '–', '·', ':', '/');
            if (label.Length == 0) label = (size ?? "").Trim();
            return label.Length > 0 ? label : childName;
        }

        /// <summary>
        /// Add-ons come from the same SCat array as the sub-category names. Entries without a Desc
        /// and packing entries are dropped. Desc is used as both id and name, with no
        /// de-duplication, so repeated names give repeated ids. Every add-on starts selected.
        /// </summary>
        private static object[] ParseItemAddons(string scatJson, double vat)
        {
            if (string.IsNullOrWhiteSpace(scatJson) || !ZendeRixHelper.IsValidJson(scatJson)) return Array.Empty<object>();
            try
            {
                var list = new List<object>();
                foreach (JObject row in JArray.Parse(scatJson).OfType<JObject>())
                {
                    string desc = ((string)row["Desc"] ?? "").Trim();
                    if (desc.Length == 0) continue;
                    if (string.Equals((string)row["type"], "packing", StringComparison.OrdinalIgnoreCase)) continue;
                    double gross = (double?)row["Price"] ?? 0.0;
                    // When there is no positive gross price, it is derived from PriceWithoutTax
                    // and the item's rate: net 2 at 5% gives 2.1.
                    if (gross <= 0.0)
                    {
                        double net = (double?)row["PriceWithoutTax"] ?? 0.0;
                        gross = vat > 0.0 ? net * (1.0 + vat / 100.0) : net;
                    }
                    list.Add(new { id = desc, name = desc, price = Math.Round(gross, 2), selected = true });
                }
                return list.ToArray();
            }
            catch { return Array.Empty<object>(); }
        }

        /// <summary>An item's department: its category, "General" when blank.</summary>
        private static string ItemDepartmentLabel(string category) =>
            string.IsNullOrWhiteSpace(category) ? "General" : category.Trim();

        /// <summary>
        /// The sub-category names in an item's SCat array: each entry's Desc, packing entries left
        /// out, each name once. Anything but a JSON array gives none.
        /// </summary>
        private static List<string> ParseSubCategoryList(string scatJson)
        {
            var names = new List<string>();
            if (string.IsNullOrWhiteSpace(scatJson) || !ZendeRixHelper.IsValidJson(scatJson)) return names;
            try
            {
                if (JToken.Parse(scatJson) is not JArray rows) return names;
                foreach (JObject row in rows.OfType<JObject>())
                {
                    if (string.Equals((string)row["type"], "packing", StringComparison.OrdinalIgnoreCase)) continue;
                    string desc = ((string)row["Desc"] ?? "").Trim();
                    if (desc.Length > 0 && !names.Contains(desc, StringComparer.OrdinalIgnoreCase)) names.Add(desc);
                }
            }
            catch { }
            return names;
        }

        /// <summary>A stored number; blank or unreadable text is 0.</summary>
        private static double ParseDouble(string value) =>
            double.TryParse((value ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;

        /// <summary>A stored flag: "true" or "1" (case ignored); anything else is false.</summary>
        private static bool ParseBool(string value)
        {
            string v = (value ?? "").Trim();
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The tax rate in percent of an item's stored VAT: a negative value is no tax.</summary>
        private static double ItemTaxRatePercent(double vat) => vat > 0 ? Math.Round(vat, 4) : 0;

        /// <summary>Whether an item's image URL list (a JSON array) holds at least one non-blank link.</summary>
        private static bool HasJsonImage(string urlJson)
        {
            if (string.IsNullOrWhiteSpace(urlJson) || !ZendeRixHelper.IsValidJson(urlJson)) return false;
            // Entries are tested by their text, so any non-blank value counts as an image,
            // including an object.
            try { return JToken.Parse(urlJson) is JArray urls && urls.Any(u => !string.IsNullOrWhiteSpace(u?.ToString())); }
            catch { return false; }
        }

        /// <summary>
        /// A blank id gives 400 and an unknown product gives 404. An update that changes no rows
        /// gives 409. The flag defaults to true when the body is missing, not JSON, or has no
        /// "favorite" field.
        /// </summary>
        private static async Task<(int Status, string Body)> MenuFavoriteEndpoint(string productId, string body)
        {
            if (string.IsNullOrWhiteSpace(productId)) return Err(400, "Product id missing");
            bool favorite = true;
            if (!string.IsNullOrWhiteSpace(body) && ZendeRixHelper.IsValidJson(body))
                favorite = ((bool?)JObject.Parse(body)["favorite"]) ?? true;
            if (string.IsNullOrEmpty(await ScalarAsync("SELECT `UID` FROM `items` WHERE `UID`='" + Es(productId) + "' LIMIT 1;"))) return Err(404, "Unknown product " + productId);
            // The inner JSON_SET turns moredetails into a JSON object when it is not one, and
            // creates StockDetails when it is absent. The outer JSON_SET then writes fav as a JSON
            // boolean. Other keys in the details are kept.
            if (await ExecAsync("UPDATE `items` SET `moredetails`=JSON_SET(JSON_SET(IF(JSON_VALID(`moredetails`),`moredetails`,'{}'),'$.StockDetails',COALESCE(IF(JSON_VALID(`moredetails`),`moredetails`->'$.StockDetails',NULL), JSON_OBJECT())),'$.StockDetails.fav',CAST('" + (favorite ? "true" : "false") + "' AS JSON)) WHERE `UID`='" + Es(productId) + "';", true) <= 0)
                return Err(409, "Favourite could not be saved for " + productId);
            return Ok(new { id = productId, favorite = favorite });
        }
    }
}

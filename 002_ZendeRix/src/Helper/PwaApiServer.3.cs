using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using System;

namespace ZendeRix.Helper
{
    public static partial class PwaApiServer
    {
        private static async Task<(int, string)> Orders(string? orderId)
        {
            // The cashier list shows active orders (BillStatus != 'Disable') or cancelled KOTs (orderx.status='Cancelled').
            // Delete-audit rows (refinvoice 'delete1'/'delete') are excluded.
            const string orderWhere = "(o.`BillStatus` != 'Disable' OR COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.status' ELSE NULL END,'') = 'Cancelled') AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete')";
            // A single order fetched by number is not limited to the branch; only the full list
            // gets the outlet scope.
            string filter = orderWhere + (orderId == null ? PelbeVanBranchScope.And("o.`outlet_id`") : "");
            if (orderId != null)
            {
                var resolvedInvoice = await ResolveOrderInvoice(orderId);
                if (!string.IsNullOrEmpty(resolvedInvoice))
                {
                    // The resolved invoice number replaces the caller's value, so the filter and
                    // the 404 message use it. If nothing resolves, the raw value is used as given.
                    orderId = resolvedInvoice;
                }
                // The value is passed through Es before it is joined into the SQL text.
                filter = filter + " AND o.`InvoiceNo`='" + Es(orderId) + "'";
            }
            // LIMIT 1200 counts item rows, not orders, and rows come newest id first. Grouping
            // happens in memory afterwards.
            var rows = await QueryAsync(
                "SELECT o.`id`,o.`InvoiceNo`,o.`ItemID`,o.`Item`,COALESCE(o.`code`,'') AS LineCode,o.`Qty`,o.`Price`,o.`Vat`,o.`GTotal`,o.`TaxAmd`,o.`Disc`,o.`Time`,o.`CosName`,o.`Cosid`,o.`Biller`,o.`invoicetype`,o.`invvid`,o.`created_at`,o.`updated_at`, " +
                LineNoteSql("o") + " AS LineNote, " +
                "COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.orderType' ELSE NULL END,'') AS OrderType, " +
                "COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.Flr' ELSE NULL END,'') AS Flr, " +
                "COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.status' ELSE NULL END,'') AS OStatus, " +
                "COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.BookingTables' ELSE NULL END,'[]') AS Tables " +
                "FROM `orders` o " +
                "LEFT OUTER JOIN `moredetails` m ON o.`InvoiceNo`=m.`RefNo` AND m.`mode` IN ('PosOrder','TabOrder','TabBill','RunningOrder','SalesOrder') AND m.`Table`='orders' WHERE " + filter + " ORDER BY o.`id` DESC LIMIT 1200;", r => (RowId: S(r, "id"), InvoiceNo: S(r, "InvoiceNo"), ItemId: S(r, "ItemID"), Item: S(r, "Item"), Qty: D(r, "Qty"), Price: D(r, "Price"), GTotal: D(r, "GTotal"), Tax: D(r, "TaxAmd"), Code: S(r, "LineCode").Trim(), Disc: D(r, "Price") * D(r, "Qty") * (1 + D(r, "Vat") / 100) * D(r, "Disc") / 100, LineNotes: S(r, "LineNote"), CosName: S(r, "CosName"), CosId: S(r, "Cosid"), Biller: S(r, "Biller"), InvoiceType: S(r, "invoicetype"), OrderType: S(r, "OrderType"), OStatus: S(r, "OStatus"), Flr: S(r, "Flr"), Tables: S(r, "Tables"), CreatedAt: S(r, "created_at"), UpdatedAt: S(r, "updated_at")));
            var parents = new Dictionary<string, (string Name, Dictionary<string, ChildItem> Children)>();
            // Only lines with a code are variants, so only their item UIDs need a parent lookup.
            // If no line has a code, the items query is skipped entirely.
            var parentIds = rows.Where(x => x.Code.Length > 0).Select(x => x.ItemId).Distinct().ToList();
            if (parentIds.Count > 0)
            {
                foreach (var item in await QueryAsync("SELECT `UID`,`Name`,COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->'$.CodeAdvList' END,'[]') AS ChildList FROM `items` WHERE `UID` IN (" + string.Join(",", parentIds.Select(p => "'" + Es(p) + "'")) + ");", r => (Uid: S(r, "UID"), Name: S(r, "Name"), Children: S(r, "ChildList"))))
                    if (!parents.ContainsKey(item.Uid))
                        parents[item.Uid] = (item.Name, ParseChildIndex(item.Children));
            }
            var staffNames = await StaffNamesAsync();
            var labels = await LoadFloorLabelsAsync();
            // GroupBy keeps first-seen order, so orders come out newest first, and g.First() is
            // the row with the highest id.
            var list = rows.GroupBy(x => x.InvoiceNo).Select(g =>
            {
                var h = g.First();
                List<string> tables;
                // Bad or missing table JSON gives an empty list. That leaves no pane or floor, and
                // the type falls back to Takeaway.
                try { tables = JsonConvert.DeserializeObject<List<string>>(h.Tables) ?? new(); } catch { tables = new(); }
                // "Take" is checked before "Deliver". DineIn is chosen only when neither matches
                // and at least one table is booked.
                var type = h.OrderType.Contains("Take", StringComparison.OrdinalIgnoreCase) ? "Takeaway" : h.OrderType.Contains("Deliver", StringComparison.OrdinalIgnoreCase) ? "Delivery" : tables.Count > 0 ? "DineIn" : "Takeaway";
                var createdAt = ParseDbDate(h.CreatedAt);
                var updatedAt = ParseDbDate(h.UpdatedAt);
                // A Converted invoice type overrides whatever status is stored in the order
                // details.
                var st = h.InvoiceType == "Converted" ? "Completed" : MapOrderStatus(h.OStatus);
                // The biller id is shown as the staff name when one is known, otherwise as the raw
                // id. A blank biller gives null.
                var biller = string.IsNullOrWhiteSpace(h.Biller) ? null : (staffNames.TryGetValue(h.Biller, out var bn) ? bn : h.Biller);
                var evs = new List<object> { new { id = "evt-" + g.Key + "-placed", orderId = g.Key, type = "Placed", actorId = h.Biller, actorName = biller, createdAt = createdAt } };
                // The status event is added only when the order has moved past Placed/Open and its
                // update time differs from its creation time.
                if (st != "Placed" && st != "Open" && !string.Equals(createdAt, updatedAt, StringComparison.Ordinal))
                    evs.Add(new { id = "evt-" + g.Key + "-status", orderId = g.Key, type = "StatusChanged", status = st, at = updatedAt });
                return new
                {
                    id = g.Key,
                    importRef = "ORD-" + g.Key,
                    type = type,
                    orderStatus = st,
                    // paneId is composite floorId:tableUID.
                    paneId = tables.Count > 0 ? $"{h.Flr}:{tables[0]}" : null,
                    paneLabel = tables.Count > 0 ? labels.TableNames(h.Flr, string.Join(", ", tables)) : null,
                    floorName = tables.Count > 0 ? labels.FloorName(h.Flr) : null,
                    createdById = string.IsNullOrWhiteSpace(h.CosName) ? null : h.CosName,
                    createdByEmpID = string.IsNullOrWhiteSpace(h.CosId) ? null : h.CosId,
                    createdByName = biller,
                    lines = g.GroupBy(x => x.ItemId + x.Code + x.LineNotes).Select(lg =>
                    {
                        var l = lg.First();
                        var qty = lg.Sum(x => x.Qty);
                        var lineSum = lg.Sum(x => x.GTotal);
                        ChildItem? child = null;
                        var parentName = "";
                        // The parent item name and variant label are used only when both the
                        // parent and the code are found. Otherwise the row's own item name stands.
                        if (l.Code.Length > 0 && parents.TryGetValue(l.ItemId, out var parent) && parent.Children.TryGetValue(l.Code, out var found))
                        {
                            child = found;
                            parentName = parent.Name;
                        }
                        // Unit price is the line total divided by quantity, e.g. 210 over qty 3
                        // gives 70. With zero or less quantity, the total itself is used.
                        return new { id = "line-" + l.RowId, orderId = g.Key, itemId = l.ItemId, itemName = child != null && parentName.Length > 0 ? parentName : l.Item, codeUID = child?.Code, variantLabel = child != null ? VariantLabel(child.Name, parentName, "") : null, unitPrice = qty > 0 ? Math.Round(lineSum / qty, 2) : Math.Round(lineSum, 2), qtyBilled = qty, modifiers = Array.Empty<object>(), adjustments = Array.Empty<object>(), instructions = string.IsNullOrWhiteSpace(l.LineNotes) ? null : l.LineNotes, lineTotal = Math.Round(lineSum, 2) };
                    }).ToArray(),
                    subTotal = Math.Round(g.Sum(x => x.GTotal + x.Disc - x.Tax), 2),
                    taxTotal = Math.Round(g.Sum(x => x.Tax), 2),
                    discountTotal = Math.Round(g.Sum(x => x.Disc), 2),
                    grandTotal = Math.Round(g.Sum(x => x.GTotal), 2),
                    events = evs.ToArray(),
                    status = "Synced",
                    createdAt = createdAt,
                    updatedAt = updatedAt
                };
            }).ToArray();
            // With no number, the whole list is returned. With a number, the first match is
            // returned, or 404.
            return orderId == null ? Ok(list) : list.Length > 0 ? Ok(list[0]) : Err(404, $"Order '{orderId}' not found");
        }

        internal static string ParseDbDate(string? raw)
        {
            // Fixed database formats are tried first with the invariant culture. Then a
            // current-culture parse is tried. Output never carries an offset.
            if (DateTime.TryParseExact(raw?.Trim(), DbDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return dt.ToString("yyyy-MM-dd'T'HH:mm:ss");
            if (DateTime.TryParse(raw, out dt)) return dt.ToString("yyyy-MM-dd'T'HH:mm:ss");
            // Unparseable or null input never throws; it yields the current local time.
            return DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
        }

        private static async Task<(int, string)> Bills(string? billId)
        {
            // A single bill by number skips the branch scope, as orders do.
            string filter = billId != null ? $" AND s.`InvoiceNo`='{Es(billId)}'" : PelbeVanBranchScope.And("s.`outlet_id`");
            var floorLabels = await LoadFloorLabelsAsync();
            // Only rows with an empty Ref are included. PayLater bills are kept at any age, other
            // bills only for 30 days. Table and floor come from the newest details row.
            var saleRows = await QueryAsync(
                "SELECT s.`id`,s.`InvoiceNo`,s.`ItemID`,s.`Item`,s.`Qty`,s.`Price`,s.`GTotal`,s.`TaxAmd`,s.`CosName`,s.`Cosid`,s.`invoicetype`,s.`payment`,s.`created_at`,s.`refinvoice`,s.`invvid`" +
                ", COALESCE((SELECT md.`MoreDetails`->>'$.Orderx.BookingTablex' FROM `moredetails` md WHERE md.`Table`='sales_items' AND md.`RefNo`=s.`InvoiceNo` ORDER BY md.`id` DESC LIMIT 1),'') AS TableName" +
                ", COALESCE((SELECT md.`MoreDetails`->>'$.Orderx.Flr' FROM `moredetails` md WHERE md.`Table`='sales_items' AND md.`RefNo`=s.`InvoiceNo` ORDER BY md.`id` DESC LIMIT 1),'') AS Flr" +
                " FROM `sales_items` s WHERE s.`BillStatus` != 'Disable' AND s.`Ref`=''" +
                " AND (s.`invoicetype`='PayLater' OR s.`created_at` >= DATE_SUB(NOW(), INTERVAL 30 DAY))" + filter + " ORDER BY s.`created_at` DESC LIMIT 2000;",
                r => (RowId: S(r, "id"), InvoiceNo: S(r, "InvoiceNo"), ItemId: S(r, "ItemID"), Item: S(r, "Item"), Qty: D(r, "Qty"), Price: D(r, "Price"), GTotal: D(r, "GTotal"), Tax: D(r, "TaxAmd"), CosName: S(r, "CosName"), CosId: S(r, "Cosid"), InvoiceType: S(r, "invoicetype"), Payment: S(r, "payment"), TableName: S(r, "TableName"), Flr: S(r, "Flr"), CreatedAt: S(r, "created_at")));
            var list = new List<object>();
            foreach (var g in saleRows.GroupBy(x => x.InvoiceNo))
            {
                var first = g.First();
                var isCredit = first.InvoiceType == "PayLater";
                var total = Math.Round(g.Sum(x => x.GTotal), 2);
                // Card is checked before UPI. A PayLater bill whose payment text names neither is
                // reported as Credit; anything else defaults to Cash.
                var payMethod = first.Payment.Contains("card", StringComparison.OrdinalIgnoreCase) ? "Card" : first.Payment.Contains("upi", StringComparison.OrdinalIgnoreCase) ? "UPI" : isCredit ? "Credit" : "Cash";
                var createdAt = ParseDbDate(first.CreatedAt);
                // Credit bills get no payment entry and a null lastBilledAt. Settled bills get one
                // payment of the full total.
                list.Add(new { id = g.Key, importRef = "BILL-" + g.Key, recNumber = g.Key, orderId = "ORD-" + g.Key, createdById = string.IsNullOrWhiteSpace(first.CosId) ? null : first.CosId, paneLabel = string.IsNullOrWhiteSpace(first.TableName) ? null : floorLabels.TableNames(first.Flr, first.TableName), floorName = string.IsNullOrWhiteSpace(first.TableName) ? null : floorLabels.FloorName(first.Flr), lines = g.Select(x => new { id = "line-" + x.RowId, orderId = g.Key, itemId = x.ItemId, itemName = x.Item, unitPrice = Math.Round(x.Price, 2), qtyBilled = x.Qty, modifiers = Array.Empty<object>(), adjustments = Array.Empty<object>(), lineTotal = Math.Round(x.GTotal, 2) }).ToArray(), subTotal = Math.Round(g.Sum(x => x.GTotal - x.Tax), 2), taxTotal = Math.Round(g.Sum(x => x.Tax), 2), discountTotal = 0, serviceCharge = 0, grandTotal = total, status = isCredit ? "Credit" : "Settled", payments = isCredit ? Array.Empty<object>() : [new { id = "pay-" + g.Key, recNumber = g.Key, method = payMethod, amount = total, at = createdAt }], createdAt = createdAt, lastBilledAt = isCredit ? null : createdAt });
            }
            // Orders awaiting settlement are listed first as Open bills
            var openRows = await QueryAsync("SELECT o.`id`,o.`InvoiceNo`,o.`ItemID`,o.`Item`,o.`Qty`,o.`Price`,o.`GTotal`,o.`TaxAmd`,o.`Cosid`,o.`created_at`, COALESCE(m.`MoreDetails`->>'$.Orderx.BookingTablex','') AS TableName, COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','') AS Flr FROM `orders` o INNER JOIN `moredetails` m ON o.`InvoiceNo`=m.`RefNo` AND m.`mode` IN ('PosOrder','TabOrder','TabBill','RunningOrder','SalesOrder') AND m.`Table`='orders' WHERE o.`BillStatus` != 'Disable' AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete') AND o.`invoicetype` IN ('PosOrder','TabOrder','TabBill','RunningOrder','SalesOrder') " + (billId != null ? "AND o.`InvoiceNo`='" + Es(billId) + "' " : PelbeVanBranchScope.And("o.`outlet_id`") + " ") + "AND m.`MoreDetails`->>'$.Orderx.status'='BillRequested';",
                r => (RowId: S(r, "id"), InvoiceNo: S(r, "InvoiceNo"), ItemId: S(r, "ItemID"), Item: S(r, "Item"), Qty: D(r, "Qty"), Price: D(r, "Price"), GTotal: D(r, "GTotal"), Tax: D(r, "TaxAmd"), CosId: S(r, "Cosid"), TableName: S(r, "TableName"), Flr: S(r, "Flr"), CreatedAt: S(r, "created_at")));
            var openBills = new List<object>();
            // The inner join means only orders that have details rows and are in BillRequested
            // status become Open bills.
            foreach (var g in openRows.GroupBy(x => x.InvoiceNo))
            {
                var first = g.First();
                var createdAt = ParseDbDate(first.CreatedAt);
                openBills.Add(new { id = g.Key, importRef = "BILL-" + g.Key, recNumber = g.Key, orderId = "ORD-" + g.Key, createdById = string.IsNullOrWhiteSpace(first.CosId) ? null : first.CosId, paneLabel = string.IsNullOrWhiteSpace(first.TableName) ? null : floorLabels.TableNames(first.Flr, first.TableName), floorName = string.IsNullOrWhiteSpace(first.TableName) ? null : floorLabels.FloorName(first.Flr), lines = g.Select(x => new { id = "line-" + x.RowId, orderId = g.Key, itemId = x.ItemId, itemName = x.Item, unitPrice = Math.Round(x.Price, 2), qtyBilled = x.Qty, modifiers = Array.Empty<object>(), adjustments = Array.Empty<object>(), lineTotal = Math.Round(x.GTotal, 2) }).ToArray(), subTotal = Math.Round(g.Sum(x => x.GTotal - x.Tax), 2), taxTotal = Math.Round(g.Sum(x => x.Tax), 2), discountTotal = 0, serviceCharge = 0, grandTotal = Math.Round(g.Sum(x => x.GTotal), 2), status = "Open", payments = Array.Empty<object>(), createdAt = createdAt });
            }
            // Open bills go ahead of settled ones. So for a single number that matches both, the
            // Open bill is the one returned.
            list.InsertRange(0, openBills);
            return billId == null ? Ok(list) : list.Count > 0 ? Ok(list[0]) : Err(404, $"Bill '{billId}' not found");
        }
    }
}

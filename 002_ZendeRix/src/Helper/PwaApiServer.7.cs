using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    public static partial class PwaApiServer
    {
        /// <summary>
        /// Replaces every row of the order with the given lines, numbered from slno 1. Unlike the
        /// delta edit, its DELETE also removes 'delete1' and 'delete' rows.
        /// </summary>
        private static async Task RewriteOrderLines(string invoiceNo, List<PwaApiServer.OrderWriteLine> lines, string actorId, string actorName)
        {
            string invoiceType = await ScalarAsync(
                $"SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
            // This refusal comes before any write, so a billed order is never changed.
            if (invoiceType == "Converted")
                throw new System.InvalidOperationException("Order was already billed on PelbeVan desktop — no more items can be added.");
            // A blank or missing invoicetype falls back to OrderMode for the new rows.
            string rowMode = string.IsNullOrEmpty(invoiceType) ? PwaApiServer.OrderMode : invoiceType;

            string? kotNo = await ScalarAsync($"SELECT `invvid` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
            // The JSON is read from the newest matching row, but the UPDATE below writes to every
            // matching row. If no row exists, the UPDATE changes nothing and the history is not
            // stored.
            string existingJson = await ScalarAsync(
                $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {PwaApiServer.OrderModes} ORDER BY `id` DESC LIMIT 1;");
            // Missing or invalid JSON starts from an empty object, so the written Orderx then
            // holds only the keys set here.
            JObject moreObj = ZendeRixHelper.IsValidJson(existingJson) ? JObject.Parse(existingJson) : new JObject();
            JObject orderx = moreObj["Orderx"] as JObject ?? new JObject();

            var head = await QueryAsync(
                $"SELECT `CosName`,`Cosid`,`Date`,`Time` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;",
                r => new { CosName = S(r, "CosName"), CosId = S(r, "Cosid"), DateS = S(r, "Date"), TimeS = S(r, "Time") });
            // With no existing row, the customer defaults to Guest with an empty id.
            string cosName = head.Count > 0 ? head[0].CosName : "Guest";
            string cosId = head.Count > 0 ? head[0].CosId : "";
            // An unparsable stored date falls back to today, so every row gets a yyyy-MM-dd date.
            string dateP = head.Count > 0 && DateTime.TryParse(head[0].DateS, out var hd) ? hd.ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
            string timee = head.Count > 0 && !string.IsNullOrEmpty(head[0].TimeS) ? head[0].TimeS : DateTime.Now.ToString("HH:mm");

            // Lines are resolved before their Vat, Bundle, QtyIn and Code are read.
            await ResolveLineItemsAsync(lines);

            var vals = new List<string>();
            int id = 1;
            double total = 0;
            foreach (var l in lines)
            {
                double vat = l.Vat;
                // Unit price is treated as VAT-inclusive. For example, 118 at 18% gives a net of
                // 100; at qty 2 that is gross 236, net 200 and tax 36, with CGST and SGST of 9
                // each.
                double basic = vat > 0 ? l.UnitPrice / (1 + vat / 100.0) : l.UnitPrice;
                double gt = l.UnitPrice * l.Qty;
                double bt = basic * l.Qty;
                double taxAmd = gt - bt;
                total += gt;
                vals.Add($"('{id}','{Es(l.ProductId)}','{Es(l.ProductName)}','{l.Qty}','{basic}','{vat}',0,'{gt}','{dateP}'," +
                         $"'{Es(invoiceNo)}','{Es(invoiceNo)}','{Es(cosName)}','{Es(cosId)}','0','{bt}','{Es(rowMode)}','0','{Es(actorId)}','',''," +
                         $"'{Es(kotNo)}','{timee}','{l.Bundle}','{Es(l.QtyIn)}','','','{taxAmd}','0','Cash','{Es(l.Code)}','0','0','','0',''," +
                         $"'{gt}','{Es(PwaApiServer.LineMoreDetailsJson(l, vat, ""))}','','{vat / 2}','{vat / 2}','0','0','','','0','')");
                id++;
            }

            // With no lines, nothing is deleted or updated, so the order stays as it was.
            if (vals.Count == 0) return;

            orderx["Total"] = Math.Round(total, 2);
            orderx["Balance"] = Math.Round(total, 2);
            orderx["OrderDetails"] = string.Join(", ", lines.Select(l => $"{l.Qty}×{l.ProductName}"));
            JArray hist = orderx["History"] as JArray ?? new JArray();
            hist.Add(new JObject { ["mode"] = "PWA:ItemsUpdated", ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["user"] = actorId, ["UserName"] = actorName });
            orderx["History"] = hist;
            moreObj["Orderx"] = orderx;

            await ExecAsync(
                $"DELETE FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}'; " +
                $"INSERT INTO `orders` (`slno`,`ItemID`,`Item`,`Qty`,`Price`,`Vat`,`Disc`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`CosName`,`Cosid`,`Wholesale`,`Total`,`invoicetype`,`RetunAmt`,`Biller`,`BillStatus`,`Cashier`,`invvid`,`Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`,`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`moredetails`,`cusstate`,`CGST`,`SGST`,`IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`) VALUES " +
                $"{string.Join(", ", vals)}; " +
                $"UPDATE `moredetails` SET `MoreDetails`='{Es(moreObj.ToString(Newtonsoft.Json.Formatting.None))}' WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {PwaApiServer.OrderModes};", true);
        }

        // Delta edit of a still-open order: quantities removed from the cart become refinvoice 'delete1'
        // rows, added quantities are appended as new rows, and kept quantities are rewritten as 'Edit' rows.
        private static async Task EditOrderDeltaCore(string invoiceNo, List<PwaApiServer.OrderWriteLine> keptLines, string actorId, string actorName, bool printNewKot = true)
        {
            string invType = await ScalarAsync(
                $"SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
            if (invType == "Converted")
                throw new System.InvalidOperationException("Order was already billed on PelbeVan desktop — it can no longer be edited.");
            string rowMode = string.IsNullOrEmpty(invType) ? PwaApiServer.OrderMode : invType;

            await ResolveLineItemsAsync(keptLines);

            // Snapshot the pre-edit order for the event payload the client diffs for its report.
            List<PwaApiServer.OrderWriteLine> preEdit = PwaApiServer._suppressPwaFeed.Value ? null : await PwaApiServer.CaptureLinesAsync(invoiceNo);

            // Reuse the order's KOT number; take a new one only if none exists yet.
            string newKotNo = await ScalarAsync($"SELECT `invvid` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
            // A new counter value is drawn only when the order has no KOT number.
            if (string.IsNullOrEmpty(newKotNo)) newKotNo = await NextCounterAsync("invoicenoC");
            var head = await QueryAsync(
                $"SELECT `CosName`,`Cosid`,`Date`,`Time` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;",
                r => new { CosName = S(r, "CosName"), CosId = S(r, "Cosid"), DateS = S(r, "Date"), TimeS = S(r, "Time") });
            string cosName = head.Count > 0 ? head[0].CosName : "Guest";
            string cosId = head.Count > 0 ? head[0].CosId : "";
            string dateP = head.Count > 0 && DateTime.TryParse(head[0].DateS, out var hd) ? hd.ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
            string timee = head.Count > 0 && !string.IsNullOrEmpty(head[0].TimeS) ? head[0].TimeS : DateTime.Now.ToString("HH:mm");

            // Rows already marked 'delete1' or 'delete' do not count toward the existing quantity.
            var existing = await QueryAsync(
                $"SELECT `ItemID`,`Item`,`Qty`,`GTotal`,{LineNoteSql("")} AS LineNote,`code`,`moredetails` " +
                $"FROM `orders` " +
                $"WHERE `InvoiceNo`='{Es(invoiceNo)}' " +
                $"AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete');",
                r => new { Id = S(r, "ItemID"), Item = S(r, "Item"), Qty = D(r, "Qty"), GTotal = D(r, "GTotal"), Tx = S(r, "LineNote"), Code = S(r, "code"), More = S(r, "moredetails") });
            var oldAg = new Dictionary<string, (double qty, double unit, string name, string notes, string productId, string code, List<(string Name, double Price)> addons)>();
            foreach (var g in existing.GroupBy(x => x.Id + "\u0001" + x.Code + "\u0001" + x.Tx))
            {
                double q = g.Sum(x => x.Qty), gt = g.Sum(x => x.GTotal);
                var rep = g.First();
                // Unit is the average of GTotal over Qty; for example, rows of 2 for 100 and 1 for
                // 50 give 3 at 50. At zero quantity the raw GTotal is used instead of dividing.
                oldAg[g.Key] = (q, q > 0 ? gt / q : gt, rep.Item, rep.Tx, rep.Id, rep.Code, PwaApiServer.ParseLineAddons(rep.More));
            }

            var resAg = new Dictionary<string, (double qty, double unitPrice, string name, string notes, string productId, string code, List<(string Name, double Price)> addons)>();
            foreach (var l in keptLines)
            {
                string key = l.ProductId + "\u0001" + l.Code + "\u0001" + l.Notes;
                // Duplicate cart lines add up their quantity, and the last line's price, name and
                // addons win.
                if (resAg.TryGetValue(key, out var ex)) resAg[key] = (ex.qty + l.Qty, l.UnitPrice, l.ProductName, l.Notes, l.ProductId, l.Code, l.Addons);
                else resAg[key] = (l.Qty, l.UnitPrice, l.ProductName, l.Notes, l.ProductId, l.Code, l.Addons);
            }

            var rows = new List<(PwaApiServer.OrderWriteLine line, string refinvoice)>();
            bool anyNew = false, anyCancel = false;
            foreach (var key in new HashSet<string>(oldAg.Keys.Concat(resAg.Keys)))
            {
                double oldQty = oldAg.TryGetValue(key, out var o) ? o.qty : 0;
                double resQty = resAg.TryGetValue(key, out var nr) ? nr.qty : 0;
                // These values come from the cart when it holds the key, otherwise from the old
                // rows. `o` is only read when the key is missing from the cart, and then it must
                // be in the old rows.
                string pid = resAg.TryGetValue(key, out var nr2) ? nr2.productId : o.productId;
                string pname = resAg.TryGetValue(key, out var nr3) ? nr3.name : o.name;
                string pnotes = resAg.TryGetValue(key, out var nr4) ? nr4.notes : o.notes;
                string pcode = resAg.TryGetValue(key, out var nr5) ? nr5.code : o.code;
                double pprice = resAg.TryGetValue(key, out var nr6) ? nr6.unitPrice : o.unit;
                var pAddons = resAg.TryGetValue(key, out var nr7) ? nr7.addons : o.addons;

                PwaApiServer.OrderWriteLine Line(double qty, double unitPrice, List<(string Name, double Price)> addons) =>
                    new PwaApiServer.OrderWriteLine { ProductId = pid, ProductName = pname, Notes = pnotes, Code = pcode, Qty = qty, UnitPrice = unitPrice, Addons = addons };

                // Splits each key into kept, added and removed quantities. For example, old 3 and
                // cart 5 gives 3 'Edit' plus 2 new; old 3 and cart 1 gives 1 'Edit' plus 2
                // 'delete1'.
                double reQty = Math.Min(resQty, oldQty);
                double addedQty = resQty - reQty;
                double removedQty = oldQty - reQty;

                if (reQty > 0) rows.Add((Line(reQty, pprice, pAddons), "Edit"));
                if (addedQty > 0) { rows.Add((Line(addedQty, pprice, pAddons), "")); anyNew = true; }
                // Removed quantity is priced at the old average unit and old addons, not the
                // cart's, so the void matches what was sent before.
                if (removedQty > 0) { rows.Add((Line(removedQty, o.unit, o.addons), "delete1")); anyCancel = true; }
            }

            // Safety net: an order must always keep at least one item after editing — losing the
            // last line is a cancel, which is its own path. Refuse rather than wipe every line silently
            if (!rows.Any(r => r.refinvoice != "delete1"))
                throw new System.InvalidOperationException("An order must keep at least one item — cancel it instead of removing everything.");

            // Line() sets only identity, quantity, price and addons. Vat, Bundle, QtyIn, Nick and
            // Description are read from these new objects below, so they go through the resolve
            // step again.
            await PwaApiServer.ResolveLineItemsAsync(rows.Select(r => r.line).ToList());

            var vals = new List<string>();
            int id = 1;
            double activeTotal = 0;
            foreach (var (l, refinv) in rows)
            {
                double vat = l.Vat;
                // Unlike the full rewrite, amounts here are rounded to 2 places, and the net is
                // taken from the rounded gross. For example, 2 × 118 at 18% gives 236, net 200 and
                // tax 36.
                double gt = Math.Round(l.UnitPrice * l.Qty, 2);
                double basic = vat > 0 ? l.UnitPrice / (1 + vat / 100.0) : l.UnitPrice;
                double bt = Math.Round(vat > 0 ? gt / (1 + vat / 100.0) : gt, 2);
                double taxAmd = Math.Round(gt - bt, 2);

                // 'delete1' rows are still written, but they do not count toward the order total.
                if (refinv != "delete1") activeTotal += gt;
                vals.Add($"('{id}','{Es(l.ProductId)}','{Es(l.ProductName)}','{l.Qty}','{basic}','{vat}','0','{gt}','{dateP}'," +
                         $"'{Es(invoiceNo)}','{Es(invoiceNo)}','{Es(cosName)}','{Es(cosId)}','0','{bt}','{Es(rowMode)}','0','{Es(actorId)}','',''," +
                         $"'{Es(newKotNo)}','{timee}','{l.Bundle}','{Es(l.QtyIn)}','','','{taxAmd}','0','Cash','{Es(l.Code)}','0','0','','0',''," +
                         $"'{gt}','{Es(PwaApiServer.LineMoreDetailsJson(l.Addons, vat, l.Notes, l.Nick, l.Description, ""))}','','{vat / 2}','{vat / 2}','0','0','','','0','{Es(refinv)}')");
                id++;
            }

            // The JSON is read only after the rows are built.
            string existingJson = await ScalarAsync(
                $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {PwaApiServer.OrderModes} ORDER BY `id` DESC LIMIT 1;");
            JObject moreObj = ZendeRixHelper.IsValidJson(existingJson) ? JObject.Parse(existingJson) : new JObject();
            JObject orderx = moreObj["Orderx"] as JObject ?? new JObject();
            orderx["Total"] = Math.Round(activeTotal, 2);
            orderx["Balance"] = Math.Round(activeTotal, 2);
            // The summary lists only cart lines with a positive quantity, so removed items drop
            // out.
            orderx["OrderDetails"] = string.Join(", ", resAg.Values.Where(v => v.qty > 0).Select(v => $"{v.qty}×{v.name}"));
            JArray hist = orderx["History"] as JArray ?? new JArray();
            hist.Add(new JObject { ["mode"] = "PWA:Edited", ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["user"] = actorId, ["UserName"] = actorName });
            orderx["History"] = hist;
            moreObj["Orderx"] = orderx;

            // Rows already marked 'delete1'/'delete' are left untouched by the edit.
            await ExecAsync(
                $"DELETE FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete'); " +
                $"INSERT INTO `orders` (`slno`,`ItemID`,`Item`,`Qty`,`Price`,`Vat`,`Disc`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`CosName`,`Cosid`,`Wholesale`,`Total`,`invoicetype`,`RetunAmt`,`Biller`,`BillStatus`,`Cashier`,`invvid`,`Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`,`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`moredetails`,`cusstate`,`CGST`,`SGST`,`IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`) VALUES " +
                $"{string.Join(", ", vals)}; " +
                $"UPDATE `moredetails` SET `MoreDetails`='{Es(moreObj.ToString(Newtonsoft.Json.Formatting.None))}' WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {PwaApiServer.OrderModes};", true);

            // Cancelled items always print a cancel KOT and floor event; printNewKot only
            // suppresses output for added items. Rows that are only 'Edit' print nothing.
            if (anyNew && printNewKot) await EnqueuePrintAsync("KOTNew", invoiceNo);
            if (anyCancel) await EnqueuePrintAsync("KOTCancel", invoiceNo);
            if (anyNew && printNewKot || anyCancel) await PwaApiServer.EnqueueMasterKotAsync(invoiceNo, "Order");
            if (anyNew && printNewKot || anyCancel) await PwaApiServer.EnqueueOrderTypeKotCopiesAsync(invoiceNo);
            if (anyNew && printNewKot) await PwaApiServer.RaiseFloorEventAsync("running", "KOTNew", invoiceNo);
            if (anyCancel) await PwaApiServer.RaiseFloorEventAsync("running-delete", "KOTCancel", invoiceNo);
            // No event is raised when the feed is suppressed (preEdit is null) or when nothing was
            // added or removed.
            if (preEdit != null && (anyNew || anyCancel))
            {
                var beforeJson = new JArray(preEdit.Select(l => new JObject
                {
                    ["p"] = l.ProductId,
                    ["n"] = l.ProductName,
                    ["u"] = System.Math.Round(l.UnitPrice, 4),
                    ["q"] = l.Qty,
                    ["t"] = l.Notes,
                    ["c"] = l.Code,
                    ["a"] = new JArray(l.Addons.Select(a => new JObject { ["d"] = a.Item1, ["p"] = System.Math.Round(a.Item2, 4) }))
                }));
                string addNote = anyNew && anyCancel ? "items added and removed" : anyNew ? "items added" : "items removed";
                // The "now N item(s)" count is the number of cart lines before duplicates are
                // merged.
                await PwaApiServer.QueuePwaEventAsync(
                    PwaApiServer.OpEditItems, invoiceNo,
                    $"Running order changed · {invoiceNo}",
                    $"{addNote} · now {keptLines.Count} item(s) · by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}" + (anyNew && !printNewKot ? " · added items not sent to the kitchen" : ""),
                    new JObject { ["lines"] = beforeJson, ["unavailable"] = beforeJson.Count == 0 },
                    actorId, actorName);
            }
        }

        // Sets only the JSON status and appends a history entry; the order rows stay as they are.
        private static async Task SetOrderxStatus(string invoiceNo, string status, string actorId, string actorName)
        {
            // The entry is serialised and then escaped as a SQL literal. The CAST makes it append
            // as a JSON object rather than as a string.
            string entry = Es(Newtonsoft.Json.JsonConvert.SerializeObject(new { mode = "PWA:" + status, time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), user = actorId, UserName = actorName }));
            await ExecAsync(
                $"UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`, '$.Orderx.status', " +
                $"'{Es(status)}'), `MoreDetails`=JSON_ARRAY_APPEND(COALESCE(`MoreDetails`,'{{}}'), '$.Orderx.History', CAST('{entry}' AS JSON)) " +
                $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {PwaApiServer.OrderModes};", true);
        }

        // ---------- order cancel ----------
        // Prints the kitchen void chit unless the order was still Open/Hold or already cancelled,
        // marks the rows with BillStatus 'Disable', writes a poslog entry and records the new status.
        private static async Task CancelOrderDb(string invoiceNo, string reason, string actorId, string actorName)
        {
            double amount = 0;
            // If the order has no rows, SUM gives NULL, the parse fails and the amount stays 0.
            double.TryParse((await ScalarAsync($"SELECT SUM(`GTotal`) FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}';")), out amount);

            string? priorStatus = await ScalarAsync(
                $"SELECT `MoreDetails`->>'$.Orderx.status' FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {PwaApiServer.OrderModes} ORDER BY `id` DESC LIMIT 1;");
            // Open, Hold and Cancelled skip the void chit, master KOT and floor event. A missing
            // status (null) does print.
            if (priorStatus != "Open" && priorStatus != "Hold" && priorStatus != "Cancelled")
            {
                await PwaApiServer.EnqueuePrintAsync("KOTVoid", invoiceNo);
                await PwaApiServer.EnqueueMasterKotAsync(invoiceNo, "OrderCancel");
                await PwaApiServer.RaiseFloorEventAsync("cancelled", "KOTVoid", invoiceNo);
            }

            // BillStatus is read before it is overwritten, so the event can carry the previous
            // value.
            string? priorBillStatus = await ScalarAsync(
                $"SELECT `BillStatus` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
            await ExecAsync(
                $"UPDATE `orders` SET `BillStatus`='Disable' WHERE `InvoiceNo`='{Es(invoiceNo)}'; " +
                $"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('Order Cancel','{Es(invoiceNo)} amount : {amount} ({Es(reason)}) by {Es(actorName)}','{DateTime.Now:yyyy-MM-dd}');", true);
            // The status is set only after the rows are disabled and the poslog is written, and
            // the event is queued last.
            await PwaApiServer.SetOrderxStatus(invoiceNo, "Cancelled", actorId, actorName);
            await PwaApiServer.QueuePwaEventAsync(
                PwaApiServer.OpCancelOrder, invoiceNo,
                $"Order cancelled · {invoiceNo}",
                $"{Math.Round(amount, 2):0.00}{(string.IsNullOrWhiteSpace(reason) ? "" : " · " + reason)} · by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}",
                new JObject { ["prevStatus"] = priorStatus, ["prevBillStatus"] = priorBillStatus },
                actorId, actorName);
        }
    }
}

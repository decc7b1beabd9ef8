using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Models;
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    public static partial class PwaApiServer
    {
        // ── push events & notifications ──
        // Rejects a PWA event — un-applies the order change and records the rejection.
        public static async Task<string?> RejectPwaEventAsync(string eventId, string byName)
        {
            var ev = await ReadEventAsync(eventId);
            if (ev is null) return "This alert is no longer available.";
            Newtonsoft.Json.Linq.JObject evObj = ev;
            if (!await ClaimPwaEventAsync(eventId, "rejected", byName)) return "Another counter already handled this.";

            string op = (string?)evObj["op"] ?? "";
            string invoiceNo = (string?)evObj["invoice"] ?? "";
            Newtonsoft.Json.Linq.JObject undo = (evObj["undo"] as Newtonsoft.Json.Linq.JObject) ?? new Newtonsoft.Json.Linq.JObject();
            string actorId = (string?)evObj["byUserId"] ?? "";

            _suppressPwaFeed.Value = true;
            try
            {
                switch (op)
                {
                    case OpNewOrder:
                        await CancelOrderDb(invoiceNo, "Rejected at PelbeVan by " + byName, actorId, byName);
                        break;
                    case OpBillRequest:
                        await SetOrderxStatus(invoiceNo, (string?)undo["prevStatus"] ?? "Served", actorId, byName);
                        break;
                    case OpCancelOrder: // reverts the cancellation and logs it
                        await ExecAsync($"UPDATE `orders` SET `BillStatus`='{Es((string?)undo["prevBillStatus"] ?? "")}' " +
                                        $"WHERE `InvoiceNo`='{Es(invoiceNo)}'; " +
                                        $"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('Order Cancel Reverted'," +
                                        $"'{Es(invoiceNo)} restored by {Es(byName)}','{DateTime.Now:yyyy-MM-dd}');", backupSource: true);
                        await SetOrderxStatus(invoiceNo, (string?)undo["prevStatus"] ?? "Preparing", actorId, byName);
                        break;
                    case OpChangeTable: // the order is back at its original floor/table — unless a new order took it meanwhile
                        string prevTable = (string?)undo["prevTable"] ?? "";
                        if (prevTable == "") return "The original table wasn't captured — move this order back manually.";
                        string prevFlr = (string?)undo["prevFlr"] ?? "";
                        if (!string.IsNullOrEmpty(await ScalarAsync(
                                "SELECT o.`InvoiceNo` FROM `orders` o LEFT OUTER JOIN `moredetails` m ON o.`InvoiceNo`=m.`RefNo` AND o.`invoicetype`=m.`mode` AND m.`Table`='orders' " +
                                "WHERE o.`BillStatus` != 'Disable' AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete') " +
                                $"AND o.`InvoiceNo` != '{Es(invoiceNo)}' AND COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','')='{Es(prevFlr)}' " +
                                "AND JSON_SEARCH(COALESCE(m.`MoreDetails`->'$.Orderx.BookingTables', JSON_ARRAY()),'one','" + Es(prevTable) + "') IS NOT NULL " +
                                PelbeVanBranchScope.And("o.`outlet_id`") + " LIMIT 1;")))
                            return prevTable + " is occupied again — move this order back manually.";
                        await ExecAsync($"UPDATE `moredetails` SET `MoreDetails`=JSON_SET(COALESCE(`MoreDetails`,'{{}}'),'$.Orderx.Flr','{Es(prevFlr)}'," +
                                        $"'$.Orderx.TableID','{Es(prevTable)}','$.Orderx.BookingTablex','{Es(prevTable)}'," +
                                        $"'$.Orderx.BookingTables',CAST('{Es(new JArray(prevTable).ToString(Newtonsoft.Json.Formatting.None))}' AS JSON)) " +
                                        $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes};", backupSource: true);
                        break;
                    case OpEditItems:
                        var before = ((undo["lines"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>().Select(l => new OrderWriteLine
                        {
                            ProductId = (string?)l["p"] ?? "",
                            ProductName = (string?)l["n"] ?? "",
                            UnitPrice = (double?)l["u"] ?? 0,
                            Qty = (double?)l["q"] ?? 0,
                            Notes = (string?)l["t"] ?? "",
                            Code = (string?)l["c"] ?? "",
                            Addons = ((l["a"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>()
                                .Select(a => ((string?)a["d"] ?? "", (double?)a["p"] ?? 0)).Where(a => a.Item1.Length > 0).ToList(),
                        }).Where(l => l.Qty > 0 && l.ProductId != "").ToList();
                        if (before.Count == 0) return "The pre-edit item list wasn't captured — reverse this order manually.";
                        await EditOrderDeltaCore(invoiceNo, before, actorId, byName, restoringAfterVoid: true);
                        break;
                    default:
                        return "Nothing to undo for this alert.";
                }
            }
            catch (Exception ex) { return ex.Message; }
            finally { _suppressPwaFeed.Value = false; }

            await PwaEventBusPublish("event.rejected", invoiceNo, actorId);
            return null;
        }

        // Order lines from the app payload: the unit price is the line total ÷ qty when a line total is sent,
        // otherwise `unitPrice`. Addon and modifier labels are joined in front of the line notes; addons also
        // keep their own name and price.
        private static List<OrderWriteLine> LinesFromPayload(JArray? items)
		{
			return (items ?? new JArray()).OfType<JObject>().Select(i =>
			{
                double q = (double?)i["qty"] ?? 1,
                    unitInSync = (double?)i["unitPrice"] ?? 0,
                    lineIn = (double?)i["lineTotal"] ?? 0,
                    basePrice = q > 0 && lineIn > 0 ? lineIn / q : unitInSync;
                var descParts = new List<string>();
                var addons = new List<(string name, double price)>();
                foreach (var m in (i["addons"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string? name = (string?)m["name"];
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    descParts.Add(name);
                    addons.Add((name.Trim(), (double?)m["price"] ?? 0));
                }
                foreach (var mod in (i["modifiers"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    // The first label present of `label`, `optionName`, `modifierName`.
                    string? label = (string?)mod["label"] ?? (string?)mod["optionName"] ?? (string?)mod["modifierName"];
                    if (!string.IsNullOrWhiteSpace(label)) descParts.Add(label);
                }
                string notes = (string?)i["notes"] ?? "";
                string addonsJoined = string.Join(", ", descParts);
                string combined = addonsJoined.Length == 0 ? notes : notes.Length == 0 ? addonsJoined : addonsJoined + " · " + notes;
                return new OrderWriteLine
                {
                    ProductId = (string?)i["productId"] ?? "",
                    ProductName = (string?)i["productName"] ?? "",
                    UnitPrice = basePrice,
                    Qty = q,
                    // A missing key counts as no discount.
                    DiscountPercent = Math.Clamp((double?)i["discountPercent"] ?? 0, 0, 100),
                    Notes = combined,
                    Addons = addons,
                    VariantId = ((string?)i["variantId"] ?? "").Trim(),
                    VariantName = ((string?)i["variantName"] ?? "").Trim(),
                };
            }).Where(l => l.Qty > 0 && l.ProductId != "").ToList();
        }

        /// <summary>`CodeAdvList` child sets of an item, keyed by their code (case-insensitive); the first entry
        /// per code wins, entries without a code or name are skipped.</summary>
        private static Dictionary<string, ChildItem> ParseChildIndex(string childJson)
        {
            var map = new Dictionary<string, ChildItem>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(childJson) || !cs.ZendeRixHelper.IsValidJson(childJson)) return map;
            try
            {
                foreach (JObject o in JArray.Parse(childJson).OfType<JObject>())
                {
                    string code = ((string?)o["Code"] ?? "").Trim(), name = ((string?)o["Name"] ?? "").Trim();
                    if (code.Length == 0 || name.Length == 0 || map.ContainsKey(code)) continue;
                    map[code] = new ChildItem(code, name, (double?)o["price"] ?? 0, (double?)o["tax"] ?? 0,
                        (double?)o["qty"] ?? 1, ((string?)o["qtyin"] ?? "").Trim(), ((string?)o["Alias"] ?? "").Trim());
                }
            }
            catch { /* garbage CodeAdvList → empty index */ }
            return map;
        }

        // Item-master enrichment: VAT, discount %, description, nick and child codes, ONE query per DISTINCT product;
        // lines whose product is no longer in the item master keep 0s.
        private static async Task ResolveLineItemsAsync(List<OrderWriteLine> lines)
        {
            foreach (string pid in lines.Where(l => !l.Resolved).Select(l => l.ProductId).Distinct())
            {
                var rows = await QueryAsync($"SELECT `VAT`,`Disc`,COALESCE(`Description`,'') AS Descr,COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->'$.CodeAdvList' END,'[]') AS ChildList,COALESCE(CASE WHEN JSON_VALID(`moredetails`) AND JSON_TYPE(`moredetails`->'$.StockDetails.nick')='STRING' THEN `moredetails`->>'$.StockDetails.nick' END,'') AS Nick FROM `items` WHERE `UID`='{Es(pid)}' LIMIT 1;", r => new { Vat = D(r, "VAT"), Disc = D(r, "Disc"), Descr = S(r, "Descr"), Children = S(r, "ChildList"), Nick = S(r, "Nick") });
                double keepVat = rows.Count > 0 ? rows[0].Vat : 0, keepDisc = rows.Count > 0 ? rows[0].Disc : 0;
                string descr = rows.Count > 0 ? rows[0].Descr.Trim() : "", nick = rows.Count > 0 ? rows[0].Nick.Trim() : "";
                Dictionary<string, ChildItem> childIndex = rows.Count > 0 ? ParseChildIndex(rows[0].Children) : new Dictionary<string, ChildItem>();
                foreach (OrderWriteLine line in lines.Where(l => !l.Resolved && l.ProductId == pid))
                {
                    line.Resolved = true;
                    line.Vat = keepVat;
                    line.Nick = nick;
                    line.ItemDisc = keepDisc;
                    line.Description = descr;
                    // The line's own code wins over the variant id; a matching child replaces the code, name,
                    // nick, bundle, qtyin and (when set) VAT, while the line keeps its rate.
                    string effective = line.Code.Length > 0 ? line.Code : line.VariantId;
                    if (effective.Length == 0) continue;
                    if (childIndex.TryGetValue(effective, out var childNew))
                    {
                        line.Code = childNew.Code;
                        line.ProductName = childNew.Name;
                        line.Nick = childNew.Alias;
                        line.Bundle = childNew.Qty > 0 ? childNew.Qty : 1;
                        line.QtyIn = childNew.QtyIn.Length == 0 ? "NOS" : childNew.QtyIn;
                        if (childNew.Tax > 0) line.Vat = childNew.Tax;
                    }
                    else if (line.Code.Length == 0 && line.VariantName.Length > 0)
                        line.Notes = line.Notes.Length == 0 ? line.VariantName : line.VariantName + " · " + line.Notes;
                    line.VariantId = line.VariantName = "";
                }
            }
        }

        // The identity resolver: an `Order.id` that is a PoS InvoiceNo is returned as is; other ids are looked up
        // through the order's `moredetails` Orderx.ViaRef.
        private static async Task<string?> ResolveOrderInvoice(string pwaOrderId)
        {
            string? inv = await ScalarAsync($"SELECT `InvoiceNo` FROM `orders` WHERE `InvoiceNo`='{Es(pwaOrderId)}' LIMIT 1;");
            if (!string.IsNullOrEmpty(inv)) return inv;
            return await ScalarAsync($"SELECT `RefNo` FROM `moredetails` WHERE `Table`='orders' AND `mode` IN {OrderModes} " +
                                     $"AND `MoreDetails`->>'$.Orderx.ViaRef'='{Es(pwaOrderId)}' ORDER BY `id` DESC LIMIT 1;");
        }

        // Appends items to a live running order. Returns the parent invoice when rows went in, "" when the parent
        // can't be found or no longer takes adds (closed/voided) → the caller keeps its fresh-copy path.
        internal static async Task<string> AppendGalnorioRunningOrderAsync(string galnorioParentOrderId, List<(string productId, string name, double qty, double unitPrice, string code)> items)
        {
            string? invoiceNo = await ResolveOrderInvoice(galnorioParentOrderId);
            if (string.IsNullOrEmpty(invoiceNo)) return "";

            // Only a LIVE running order may take adds this way: converted or disabled orders are settled or voided.
            if (!int.TryParse(await ScalarAsync("SELECT COUNT(*) FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) +
                                                "' AND COALESCE(`refinvoice`,'') IN ('','Edit') AND COALESCE(`invoicetype`,'') <> 'Converted' AND COALESCE(`BillStatus`,'') <> 'Disable';"), out int liveRows) || liveRows == 0)
                return "";

            var newLines = items.Select(i => new OrderWriteLine { ProductId = i.productId, ProductName = i.name, Qty = i.qty, UnitPrice = i.unitPrice, Code = i.code }).ToList();
            if (newLines.Count == 0) return "";

            // Rebuild the write list from the live rows and append the new lines, so the diff writes only the adds.
            var existing = await QueryAsync("SELECT `ItemID`,`Item`,`GTotal`,`Qty`," + LineNoteSql("") + " AS LineNote,`code` FROM `orders` WHERE " +
                                            $"`InvoiceNo`='{Es(invoiceNo)}' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ORDER BY `slno`;",
                                 r => { double q = D(r, "Qty"); return new OrderWriteLine { ProductId = S(r, "ItemID"), ProductName = S(r, "Item"), Code = S(r, "code"), UnitPrice = q > 0 ? D(r, "GTotal") / q : D(r, "GTotal"), Qty = q, Notes = S(r, "LineNote") }; });
            existing.AddRange(newLines);
            try { await EditOrderDeltaCore(invoiceNo, existing, "galnorio", "Galnorio", restoringAfterVoid: false); }
            catch (InvalidOperationException) { return ""; } // caller falls back to a fresh copy
            return invoiceNo;
        }

        // ══════════ the no-payment order INSERT ══════════
        /// <summary>Writes a new order without payment: the `orders` rows, its `moredetails` Orderx record and a
        /// `poslog` entry in one statement batch, then queues the kitchen tickets unless the order is a draft
        /// (status Open/Hold) and raises the feed event. Returns the new PoS InvoiceNo (= Order.id).
        /// `discount` is spread proportionally over the lines and capped at the order total.</summary>
        private static async Task<string> InsertOrderRows(List<OrderWriteLine> lines, string viaRef, string tableRef,
            string orderType, string customerId, string customerName, string status, string notes, string actorId, string actorName, double discount = 0, string via = "PelbeVan PWA")
        {
            string invoiceNo = await NextCounterAsync("invoicenoOrder");
            string kotNo = await NextCounterAsync("invoicenoC");
            if (string.IsNullOrEmpty(invoiceNo) || string.IsNullOrEmpty(kotNo))
                throw new InvalidOperationException("Invoice number generation failed — no `invoiceno` counter row for global_pref '" + CounterPref("invoiceno") + "'. " +
                    "Ensure the `invoiceno` table has a row for this outlet (or the default '').");
            string flr = "", tableId = "";
            if (!string.IsNullOrEmpty(tableRef) && tableRef.Contains(':'))
            {
                string[] t = tableRef.Split(new[] { ':' }, 2);
                flr = t[0]; tableId = t[1];
            }
            string pelbevanOrderType = orderType == "Takeaway" ? "Take Away"
                : orderType == "Delivery" ? "Home Delivery"
                : (orderType == "DineIn" || string.IsNullOrWhiteSpace(orderType)) ? "Table Order" : orderType;
            string cosName = string.IsNullOrWhiteSpace(customerName) ? "Guest" : customerName;
            DateTime now = DateTime.Now;
            string dateP = now.ToString("yyyy-MM-dd"), timee = now.ToString("HH:mm");

            // Item-master VAT / codes BEFORE the totals: each line's tax split uses its own VAT.
            await ResolveLineItemsAsync(lines);

            // Wire prices are tax-inclusive units; the net unit rate is split off per the line's own VAT percent.
            double grossTotal = lines.Sum(l => l.UnitPrice * l.Qty);
            double discountAmt = lines.Sum(l => l.UnitPrice * l.Qty * l.DiscountPercent / 100.0);
            double orderTotal = grossTotal - discountAmt;                         // after line-% discounts, before the order-level discount
            double orderLevelDiscount = discount > 0 && discount < orderTotal ? discount : (discount >= orderTotal ? Math.Max(orderTotal, 0) : 0);
            double discFactor = orderLevelDiscount > 0 && orderTotal > 0 ? (orderTotal - orderLevelDiscount) / orderTotal : 1.0;  // 1 when no/invalid discount

            var values = new List<string>();
            int slno = 1;
            double orderTotalAfterDiscount = 0;
            foreach (OrderWriteLine l in lines)
            {
                double rate = l.Vat;                                            // the line's tax%
                double gross = l.UnitPrice * l.Qty;                             // PWA unit × qty
                double amount = Math.Round(gross * (1 - (l.DiscountPercent / 100.0)) * discFactor, 2);   // line % and the order-level share
                double sysDisc = gross > 0 ? Math.Round((gross - amount) / gross * 100, 6) : 0;   // `Disc` column — effective percent
                if (sysDisc < 0) sysDisc = 0;
                double netRate = rate > 0 ? l.UnitPrice / (1 + rate / 100.0) : l.UnitPrice;            // net unit (ex-tax)
                double vatAmo = Math.Round(netRate * l.Qty, 2);                  // net unit × qty
                double taxAmt = Math.Round(amount - (rate > 0 ? amount / (1 + rate / 100.0) : amount), 2); // per-line tax share
                string itype = l.DiscountPercent > 0 && l.ItemDisc > 0 ? "Item" : "";
                orderTotalAfterDiscount += amount;
                values.Add(
                    $"('{slno}'," +                                              // slno
                    $"'{Es(l.ProductId)}','{Es(l.ProductName)}'," +              // ItemID / Item
                    $"'{l.Qty}','{netRate}','{rate}'," +                       // Qty / Price (net unit) / Vat
                    $"'{sysDisc}'," +                                            // Disc
                    $"'{amount}'," +                                             // GTotal
                    $"'{dateP}','{Es(invoiceNo)}','{Es(invoiceNo)}'," +          // Date / InvoiceNo / InvoiceNo1
                    $"'{Es(cosName)}','{Es(customerId)}','0'," +                 // CosName / Cosid / Wholesale
                    $"'{vatAmo}','{OrderMode}','0','{Es(actorId)}','',''," +     // Total / invoicetype / RetunAmt / Biller / BillStatus / Cashier
                    $"'{kotNo}','{timee}'," +                                    // invvid (KOT no.) / Time
                    $"'{l.Bundle}','{Es(l.QtyIn)}'" +                          // Bundle / Qtyin
                    $",'','','{taxAmt}','0','Cash'" +                            // Tx / AgentId / TaxAmd / cashback / ccc
                    $",'{Es(l.Code)}','0','0','','0'" +                          // code / cusProfit / payment / card / cardpayment
                    $",''" +                                                     // cusother
                    $",'{amount}'" +                                             // mrp
                    $",'{Es(LineMoreDetailsJson(l, rate, itype))}'" +            // moredetails
                    $",''" +                                                     // cusstate
                    $",'{rate / 2}','{rate / 2}','0','0'" +                      // CGST / SGST / IGST / cess
                    $",'','','0','')");                                          // Alias / agent / Oldcredit / refinvoice
                slno++;
            }

            // "qty×name" per line, comma-separated.
            string orderDetails = string.Join(", ", lines.Select(l => $"{l.Qty}×{l.ProductName}"));

            string orderNote = string.IsNullOrWhiteSpace(notes) ? "Placed from PelbeVan Restaurant PWA by " + actorName : notes;
            string agentName = (actorName ?? "").Trim();
            // No name sent: resolve it from the staff roster by the actor id.
            bool agentFromRoster = agentName.Length == 0 && actorId.Length > 0;
            if (agentFromRoster && (await StaffNamesAsync()).TryGetValue(actorId, out var staffName))
                agentName = staffName;

            var orderx = new JObject
            {
                ["Flr"] = flr,
                ["Via"] = via,
                ["KotNo"] = kotNo,
                ["Total"] = Math.Round(orderTotalAfterDiscount, 2),
                ["Discount"] = Math.Round(grossTotal - orderTotalAfterDiscount, 2),
                ["ViaRef"] = viaRef,                                             // the app's order id
                ["status"] = status,
                ["Balance"] = Math.Round(orderTotalAfterDiscount, 2),
                ["History"] = new JArray { new JObject { ["mode"] = OrderMode, ["time"] = now.ToString("yyyy-MM-dd HH:mm:ss"), ["user"] = actorId, ["UserName"] = actorName } },
                ["TableID"] = tableId,
                ["BillJson"] = "Order",
                ["PrevMode"] = 999, ["SplitMode"] = 999,
                ["OrderDate"] = dateP, ["OrderTime"] = timee,
                ["orderType"] = pelbevanOrderType,
                ["ordernote"] = orderNote,
                ["OrderStatus"] = "ACCEPTED",
                ["OrderDetails"] = orderDetails,
                ["BookingTables"] = tableId == "" ? new JArray() : new JArray { tableId },
                ["BookingTablex"] = tableId,
                ["BookingDatetxt"] = "",
            };
            if (!string.IsNullOrEmpty(tableId))
            {
                string remark = await TableReservationHelper.RemarksForTableAsync(flr, tableId, "");
                if (!string.IsNullOrWhiteSpace(remark)) orderx["BookingDetailstxt"] = remark.Trim();
            }
            if (agentName.Length > 0)
                orderx["Orderagent"] = agentName;

            string moreDetailsJson = new JObject { ["Orderx"] = orderx }.ToString(Newtonsoft.Json.Formatting.None);

            await ExecAsync(
                OrdersInsertPrefix + string.Join(", ", values) + "; " +
                $"INSERT INTO `moredetails` (`MoreDetails`,`Table`,`RefNo`,`mode`) VALUES ('{Es(moreDetailsJson)}','orders','{Es(invoiceNo)}','{OrderMode}'); " +
                $"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('PWA Order'," +
                $"'{Es(invoiceNo)} amount : {Math.Round(orderTotalAfterDiscount, 2)}','{now:yyyy-MM-dd HH:mm:ss}');",
                backupSource: true);

            bool draft = status == "Open" || status == "Hold";   // saved drafts are not sent to the kitchen
            if (!draft)
            {
                await EnqueuePrintAsync("KOTFirst", invoiceNo);
                await EnqueueMasterKotAsync(invoiceNo, "Order");
                await EnqueueOrderTypeKotCopiesAsync(invoiceNo);
                await RaiseFloorEventAsync("placed", "KOTFirst", invoiceNo);
            }

            // Feed event; draft saves say so.
            string uname = string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName;
            string head = SalesModel.OrderT.GetTableDisplayNames(tableId, flr);
            string summary = string.IsNullOrEmpty(head) ? pelbevanOrderType : head;
            await QueuePwaEventAsync(OpNewOrder, invoiceNo, (draft ? "Order saved · " : "New order · ") + summary,
                $"{lines.Count} item(s) · {Math.Round(orderTotalAfterDiscount, 2):0.00} · by {uname}" + (draft ? " · not sent to the kitchen" : ""),
                new JObject(), actorId, actorName);
            return invoiceNo;
        }
    }
}

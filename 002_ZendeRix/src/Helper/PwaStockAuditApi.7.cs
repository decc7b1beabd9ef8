using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;

namespace ZendeRix.Helper;

public static partial class PwaStockAuditApi
{
    private static async Task<(int, string)> GrnSourcesEndpoint(string? actorId)
    {
        if (!await CanReceiveAsync(actorId)) return PwaApiServer.Err(403, ReceiveDenied);

        var purchases = (await OnUiThreadAsync(PelbeVanInventoryHelper.LoadPurchasesAwaitingGrnAsync))
            .Select(p => new { id = p.InvNo, title = p.Title.Replace("  ·  ", " · "), subtitle = p.Subtitle.Replace("  ·  ", " · ") }).ToList();

        // GREATEST clamps each line at zero so an over-received line cannot offset what another
        // line still owes. HAVING keeps only orders with something due, newest 200 first.
        var orders = await PwaApiServer.QueryAsync(
            "SELECT `InvNo`, MAX(`Supplier`) AS `supplier`, DATE_FORMAT(MAX(`Date`),'%Y-%m-%d') AS `date`, " +
            $"SUM(GREATEST(`Qty` - {LpoReceivedExpr()},0)) AS `due`, SUM(CASE WHEN `Qty` - {LpoReceivedExpr()} > 0.0001 THEN 1 ELSE 0 END) AS `open` " +
            "FROM `lpo` WHERE " + LpoLiveWhere() + " GROUP BY `InvNo` HAVING `due` > 0.0001 ORDER BY MAX(`Date`) DESC LIMIT 200;",
            r => new
            {
                id = PwaApiServer.S(r, "InvNo"),
                title = PwaApiServer.S(r, "InvNo") + " · " + PwaApiServer.S(r, "supplier"),
                subtitle = $"{PwaApiServer.S(r, "date")} · {Plural(Convert.ToInt32(r["open"], CultureInfo.InvariantCulture), "line")} · {Math.Round(PwaApiServer.D(r, "due"), 3)} still due"
            });

        return Ok(new { purchases, orders });
    }

    private static async Task<List<GrnSupplierRow>> ActiveSuppliersAsync()
    {
        var rows = await PwaApiServer.QueryAsync(
            "SELECT `SupplierId`, `Supplier`, COALESCE(`SupplierMob`,'') AS `phone` FROM `supplier` " +
            "WHERE COALESCE(`status`,'') != 'Disabled' AND COALESCE(`SupplierId`,'') != ''" +
            PelbeVanBranchScope.MasterAnd("suppliers", "`outlet_id`") + " ORDER BY `Supplier`;",
            r => new GrnSupplierRow(PwaApiServer.S(r, "SupplierId"), PwaApiServer.S(r, "Supplier"), PwaApiServer.S(r, "phone")));
        // The pinned entry is always first. Search still filters it by name or phone like any
        // other row.
        rows.Insert(0, new GrnSupplierRow("-5", "Local Purchase", "")); // local purchase, pinned first
        return rows;
    }

    private static async Task<(int, string)> GrnSuppliersEndpoint(string? query)
    {
        var q = (PwaApiServer.GetQueryParam(query, "q") ?? "").Trim();
        // Take(40) runs after filtering, so matches beyond the first 40 in supplier-name order are
        // not returned.
        var rows = (await ActiveSuppliersAsync())
            .Where(s => q.Length == 0 || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || s.Phone.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Take(40)
            .Select(s => new { id = s.Id, name = s.Name, phone = s.Phone })
            .ToList();
        return Ok(rows);
    }

    // ---- GRN draft loading ------------------------------------------------

    private static async Task<(string Supplier, string SupplierId, List<DraftLine> Lines)?> PurchaseDraftAsync(string refNo)
    {
        var note = await OnUiThreadAsync(() => PelbeVanInventoryHelper.LoadPurchaseForGrnAsync(refNo));
        if (note?.Data == null) return null;
        var items = ItemsByUid(SearchList());
        // The key is uid|LocationId|GrnBatchNo, built exactly as in BuildPurchaseReceiptAsync; if
        // either format changes alone, scanned quantities match no line and every line is received
        // as zero.
        var lines = note.Data.Select(i => new DraftLine(
            $"{i.uid}|{i.moredetails?.LocationId ?? ""}|{i.moredetails?.GrnBatchNo ?? ""}",
            i.uid, i.NewItemname, i.UpdatedQty, i.Quantityin ?? "", i.barcodeD ?? "",
            ImageUrl(items.GetValueOrDefault(i.uid)), i.moredetails?.LocationId ?? "", i.moredetails?.GrnBatchNo ?? "")).ToList();
        return (note.Supplier ?? "", note.SupplierId ?? "", lines);
    }

    private static async Task<(string Supplier, string SupplierId, List<DraftLine> Lines)?> OrderDraftAsync(string refNo)
    {
        var rows = await PwaApiServer.QueryAsync(
            "SELECT `uid`, MAX(`Itemname`) AS `name`, MAX(`Supplier`) AS `supplier`, " +
            "MAX(COALESCE(NULLIF(`SupplierId`,''), CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.suppId' END, '')) AS `supplierId`, " +
            $"SUM(`Qty`) AS `ordered`, SUM({LpoReceivedExpr()}) AS `received` " +
            $"FROM `lpo` WHERE `InvNo`='{PwaApiServer.Es(refNo)}' AND {LpoLiveWhere()} GROUP BY `uid` ORDER BY MIN(`slno`), `uid`;",
            r => (uid: PwaApiServer.S(r, "uid"), name: PwaApiServer.S(r, "name"), supplier: PwaApiServer.S(r, "supplier"),
                  supplierId: PwaApiServer.S(r, "supplierId"), ordered: PwaApiServer.D(r, "ordered"), received: PwaApiServer.D(r, "received")));
        if (rows.Count == 0) return null;

        var items = ItemsByUid(SearchList());
        // Due is rounded to 4 places, and anything not above 0.0001 is dropped as fully received.
        // For example, ordered 12 and received 4.5 gives a due of 7.5.
        var lines = rows.Select(r => new { r, due = Math.Round(r.ordered - r.received, 4) })
                        .Where(x => x.due > 0.0001)
                        .Select(x =>
                        {
                            var item = items.GetValueOrDefault(x.r.uid);
                            return new DraftLine(x.r.uid, x.r.uid, x.r.name, x.due, item?.Quantityin ?? "", item?.code ?? "", ImageUrl(item), "", "");
                        })
                        .ToList();
        // When no line is still due, null is returned, so the endpoint answers 404. Supplier
        // fields come from the first grouped row.
        return lines.Count == 0 ? null : (rows[0].supplier, rows[0].supplierId, lines);
    }

    private static async Task<(int, string)> GrnDraftEndpoint(string? query, string? actorId)
    {
        if (!await CanReceiveAsync(actorId)) return PwaApiServer.Err(403, ReceiveDenied);
        var source = (PwaApiServer.GetQueryParam(query, "source") ?? "").Trim();
        var refNo = (PwaApiServer.GetQueryParam(query, "ref") ?? "").Trim();

        // An unknown source yields null and the same 404 as an exhausted document.
        var draft = source switch
        {
            "purchase" => await PurchaseDraftAsync(refNo),
            "order" => await OrderDraftAsync(refNo),
            _ => null
        };
        if (draft == null) return PwaApiServer.Err(404, "Nothing is left to receive on that document.");

        return Ok(new
        {
            source,
            refNo,
            supplier = draft.Value.Supplier,
            supplierId = draft.Value.SupplierId,
            lines = draft.Value.Lines.Select(l => new { key = l.Key, uid = l.Uid, name = l.Name, due = l.Due, unit = l.Unit, code = l.Code, imageUrl = l.ImageUrl })
        });
    }

    private static (int, string) GrnLookupEndpoint(string? query)
    {
        var library = SearchList();
        if (library.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);
        var code = (PwaApiServer.GetQueryParam(query, "code") ?? "").Trim();
        if (code.Length == 0) return PwaApiServer.Err(400, "Scan a barcode.");
        // One item can match through several codes. Grouping by uidx keeps one entry per item, and
        // non-stock items are dropped.
        var matches = ResolveCode(code, library).Select(t => t.Item1.Item).Where(IsStockItem)
                          .GroupBy(i => i.uidx).Select(g => g.First())
                          .Select(i => new { uid = i.uidx, name = i.Name, code = i.code ?? "", unit = i.Quantityin ?? "", imageUrl = ImageUrl(i) })
                          .ToList();
        return Ok(new { code, items = matches });
    }

    // ---- GRN save ---------------------------------------------------------

    private static async Task<(int, string)> GrnSaveEndpoint(string? body, string? actorId, string? actorName)
    {
        if (!await CanReceiveAsync(actorId)) return PwaApiServer.Err(403, ReceiveDenied);
        // View-only mode is checked before the body is parsed, so nothing is built in that mode.
        if (PelbeVanDb.IsViewOnlyMode) return PwaApiServer.Err(403, "This PelbeVan is in view-only mode.");
        var library = SearchList();
        if (library.Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);

        var req = ParseBody(body);
        var source = ((string?)req["source"] ?? "none").Trim();
        var refNo = ((string?)req["ref"] ?? "").Trim();
        var supplierId = ((string?)req["supplierId"] ?? "").Trim();

        // What was actually scanned this visit. Two lines with the same key
        // add together.
        var wanted = new Dictionary<string, double>(StringComparer.Ordinal);
        // A missing or non-array lines value counts as empty and ends in the "Nothing was
        // received" error. Non-object entries are skipped.
        foreach (var line in (req["lines"] as JArray ?? new JArray()).OfType<JObject>())
        {
            // Order and standalone lines may send uid without key. For purchases the key must
            // carry location and batch.
            var key = ((string?)line["key"] ?? (string?)line["uid"] ?? "").Trim();
            var token = line["qty"];
            // Only JSON numbers are accepted. A quoted "5" becomes NaN and fails the check below,
            // unless the key is empty and the line is skipped first.
            var qty = token is { Type: JTokenType.Float or JTokenType.Integer } ? token.Value<double>() : double.NaN;
            if (key.Length == 0) continue;
            // Zero is allowed per line, but at least one line must be above Eps.
            if (double.IsNaN(qty) || double.IsInfinity(qty) || qty < 0 || qty > 1_000_000_000)
                return PwaApiServer.Err(400, "Enter a valid quantity on every line.");
            // Repeated keys add together, for example 2 and 3 become 5, and the cap is checked on
            // the sum.
            wanted[key] = wanted.GetValueOrDefault(key) + qty;
        }
        if (!wanted.Values.Any(q => q > Eps))
            return PwaApiServer.Err(400, "Nothing was received — enter at least one quantity.");

        string? error;
        InvetoryList? note;
        (note, error) = source switch
        {
            "purchase" => await BuildPurchaseReceiptAsync(refNo, wanted),
            "order" => await BuildOrderReceiptAsync(refNo, wanted),
            "none" => (await ActiveSuppliersAsync()).FirstOrDefault(s => s.Id == supplierId) is { } s
                    ? BuildStandaloneReceipt(s, wanted, library)
                    : (null, "Choose the supplier."),
            _ => (null, "Unknown source.")
        };
        if (error != null) return PwaApiServer.Err(400, error);

        // The receipt is dated at save time, not at the source document's date.
        note!.Date = DateTime.Now;
        note.PrintPurchase = false;
        // Totals for the reply are taken from active lines before saving. firstUid drives the
        // refNo read-back, so it is empty when no line is active.
        var receivedLines = note.Data!.Where(x => x.IsActiveItem).ToList();
        var lineCount = receivedLines.Count;
        var totalQty = receivedLines.Sum(x => x.UpdatedQty);
        var firstUid = receivedLines.FirstOrDefault()?.uid ?? "";

        // PelbeVan's save guard is a plain static bool on the UI thread: two PWA
        // requests could pass the check together, so the request itself is
        // queued here and the helper's own check stays as the backstop.
        await _grnSaveLock.WaitAsync();
        try
        {
            // The highest id before saving bounds the read-back below, so an older receipt holding
            // the same uid is not returned.
            var before = await PwaApiServer.ScalarAsync("SELECT COALESCE(MAX(`id`),0) FROM `moredetails`;");
            var busy = false;
            var saved = await OnUiThreadAsync(() =>
            {
                // The flag is read on the UI thread, where the helper's own guard lives. busy is
                // only set there and is checked after the await.
                if (PelbeVanInventoryHelper.IsSavingGR) { busy = true; return Task.FromResult(false); }
                return PelbeVanInventoryHelper.SaveGoodsReceipt(note, false);
            });
            if (busy) return PwaApiServer.Err(409, "PelbeVan is saving another goods receipt right now — try again in a moment.");
            if (!saved) return PwaApiServer.Err(500, "The goods receipt could not be saved — see the message on the PelbeVan PC.");

            // Stock just moved — drop either cache so the next read is live.
            _bulkStock.Clear();
            PelbeVanItemHelper.InvalidateLiveStockCache(null);

            // SaveGoodsReceipt returns no refno, so it is read back: the newest
            // goods receipt saved after the id seen before saving that holds
            // the first saved uid.
            var refNoOut = await PwaApiServer.ScalarAsync(
                "SELECT m.`RefNo` FROM `moredetails` m WHERE m.`Table`='goodsreceipt' " +
                $"AND m.`id` > {ZendeRixHelper.ConvertToInt(before)} " +
                "AND EXISTS (SELECT 1 FROM `goodsreceipt` g WHERE g.`InvNo`=m.`RefNo` AND g.`uid`='" + PwaApiServer.Es(firstUid) + "') ORDER BY m.`id` DESC LIMIT 1;");
            return Ok(new { refNo = refNoOut, lineCount, totalQty, by = actorName });
        }
        finally { _grnSaveLock.Release(); }
    }

    private static async Task<(InvetoryList? Note, string? Error)> BuildPurchaseReceiptAsync(string refNo, Dictionary<string, double> wanted)
    {
        var original = await OnUiThreadAsync(() => PelbeVanInventoryHelper.LoadPurchaseForGrnAsync(refNo));
        if (original?.Data == null || original.Data.Count == 0)
            return (null, "Nothing is left to receive on that purchase.");

        foreach (var line in original.Data)
        {
            // Must match the draft key built in PurchaseDraftAsync. Purchase lines not scanned get
            // 0, and keys in wanted that match no line are ignored.
            var key = $"{line.uid}|{line.moredetails?.LocationId ?? ""}|{line.moredetails?.GrnBatchNo ?? ""}";
            var got = wanted.GetValueOrDefault(key);
            // A purchase caps its lines at what is still due — receiving more
            // is a different document.
            if (got > line.UpdatedQty + Eps)
                return (null, $"{line.NewItemname}: only {Math.Round(line.UpdatedQty, 3)} is still due on {refNo}. Receive the extra separately, without a document.");
            SetReceived(line, got);
        }
        return (original, null);
    }

    private static async Task<(InvetoryList? Note, string? Error)> BuildOrderReceiptAsync(string refNo, Dictionary<string, double> wanted)
    {
        var draft = await OrderDraftAsync(refNo);
        if (draft == null) return (null, "Nothing is left to receive on that purchase order.");

        // PelbeVan's own goods-receipt machinery reads the purchase order itself;
        // it is pointed at a throwaway note so this request never touches the
        // UI thread's screen.
        var due = draft.Value.Lines.ToDictionary(l => l.Uid, l => l.Due, StringComparer.Ordinal);
        var scratch = new InvetoryList { InvNo = refNo, SupplierId = draft.Value.SupplierId, Data = new ObservableCollection<InvetoryItem>() };
        await OnUiThreadAsync(async () =>
        {
            await PelbeVanInventoryHelper.PurchaseItemSelect(scratch, false, "", PurchasePipelineMode.PurchaseOrder);
            return true;
        });
        // An empty result means the pipeline loaded no lines for this refNo, and nothing is saved.
        if (scratch.Data == null || scratch.Data.Count == 0)
            return (null, "That purchase order could not be read.");

        // Links the receipt to the order refNo and takes the supplier from the draft rather than
        // from what the pipeline loaded.
        scratch._invetorymore.PrevInv = refNo;
        scratch._invetorymore.IsConvertBill = true;
        scratch.Supplier = draft.Value.Supplier;
        scratch.SupplierId = draft.Value.SupplierId;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in scratch.Data)
        {
            // Only the first line for a uid takes the scanned quantity; later lines for that uid
            // get 0, so an item is never counted twice.
            var got = seen.Add(line.uid) ? wanted.GetValueOrDefault(line.uid) : 0;
            // Each item is capped at its whole due from OrderDraftAsync; a
            // repeated line for the same item receives nothing more.
            if (got > due.GetValueOrDefault(line.uid) + Eps)
                return (null, $"{line.NewItemname}: only {Math.Round(due.GetValueOrDefault(line.uid), 3)} is still due on {refNo}. Receive the extra separately, without a document.");
            if (line.moredetails != null)
            {
                line.moredetails.Status = "";
                line.moredetails.UpdatedQty = 0;
                line.moredetails.ActualQty = 0;
            }
            SetReceived(line, got);
        }
        return (scratch, null);
    }
}

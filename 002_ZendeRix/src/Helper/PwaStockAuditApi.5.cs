using System.Collections.Concurrent;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Models;

namespace ZendeRix.Helper;

/// <summary>
/// Stock audit endpoints for the PWA: photos of items taken during a count, the variance report
/// (counted lines, never-scanned items, gains and losses) and posting the audit's adjustments as
/// a single background job per audit.
/// </summary>
public static partial class PwaStockAuditApi
{
    /// <summary>Attach a photo (json {imageBase64}) to a known item. With an audit id the audit must
    /// exist and be Open, and the photo is written to its log.
    /// Returns {uid, image} — the thumbnail URL.</summary>
    static async Task<ValueTuple<int, string>> ItemPhotoEndpoint(
        int? id, string uid, string body, string actorId, string actorName)
    {
        // The audit checks apply only when an audit id is given; without one the photo is attached
        // and no log entry is written.
        if (id.HasValue)
        {
            var a = await LoadAuditAsync(id.Value);
            if (a == null) return PwaApiServer.Err(404, "Audit not found.");
            if (a.Status != Open) return PwaApiServer.Err(409,
                $"This audit is {a.Status.ToLowerInvariant()}.");
        }
        var pw = await PowersForAsync(actorId);
        if (!pw.CanCreateItem) return PwaApiServer.Err(403,
            "Your PelbeVan privileges don't allow editing items (User Privileges → Stock → Edit item).");
        if (ZendeRix.cs.PelbeVanDb.IsViewOnlyMode) return PwaApiServer.Err(403,
            "This PelbeVan is in view-only mode.");
        if (FindLib(SearchList(), uid) is not ItemsSearchLibrary lib || lib.Item == null)
            return PwaApiServer.Err(404, "That item is not in PelbeVan's item list.");

        var png = DecodePhoto(ParseBody(body));
        if (png == null) return PwaApiServer.Err(400, "No photo was received.");
        string fname;
        try { fname = PwaItemImages.SaveUploadedPhoto(png); }
        catch (InvalidDataException ex) { return PwaApiServer.Err(400, ex.Message); }

        // When img is already an object its other fields are kept and only Fname is set;
        // anything else (missing, a plain string) is replaced by a new object holding Fname.
        var epoch = ZendeRix.cs.PelbeVanHelper1.TimeToEpoch(DateTime.Now);
        // Invalid or NULL `moredetails` is treated as an empty object, so JSON_SET always has an
        // object to write into.
        const string conn = "IF(JSON_VALID(`moredetails`), `moredetails`, JSON_OBJECT())";
        var exists = await PwaApiServer.ExecAsync(
            $"UPDATE `items` SET `moredetails`=JSON_SET(" +
            $"IF(JSON_TYPE(JSON_EXTRACT({conn},'$.img'))='OBJECT', {conn}, JSON_SET({conn},'$.img',JSON_OBJECT())), " +
            $"'$.img.Fname','{PwaApiServer.Es(fname)}'), `last_updated`='{epoch}' " +
            $"WHERE `UID`='{PwaApiServer.Es(uid)}';", watched: true);
        if (exists == 0) return PwaApiServer.Err(404, "That item no longer exists.");
        try { await ReloadItemsOnUiThreadAsync(); } catch { /* best-effort: the row is already saved */ }
        if (id.HasValue)
            await PwaApiServer.ExecAsync(
                $"UPDATE `stock_audit` SET `moredetails`={AppendLogSql(LogEntry("item", actorId, actorName, $"Took a photo for {lib.Item.Name} (UID {uid})"))} WHERE `id`={id.Value};");
        // The item is looked up again after the reload. If it has no image URL yet, the fallback
        // URL uses ?v=epoch so clients fetch the new photo.
        var reloadedItem = FindLib(SearchList(), uid)?.Item;
        return Ok(new { uid, image = ImageUrl(reloadedItem) ?? $"/v1/items/{Uri.EscapeDataString(uid)}/image?v={epoch}" });
    }

    /// <summary>Reload the item list after an item changed. The reload runs on the UI thread and is
    /// awaited for at most 60 seconds.</summary>
    static async Task ReloadItemsOnUiThreadAsync()
    {
        // The outlet item list is loaded separately, so it is refreshed as well.
        if (OnOutletItemList)
        {
            try { await OutletItemListAsync(true); } catch { /* best-effort */ }
        }
        // Continuations run asynchronously so the awaiting request does not resume on the UI
        // thread inside TrySetResult.
        var mirror = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A failure to dispatch to the UI thread faults the task instead of escaping, so the
        // caller sees one error path.
        try
        {
            using (ExecutionContext.SuppressFlow()) // never capture — or resume on — a pooled request context
                ZendeRix.cs.UiThreadBridge.InvokeOnUiThread!(async () =>
                {
                    try { await ZendeRix.cs.PelbeVanItemHelper.LoadItems(); mirror.TrySetResult(); }
                    catch (Exception ex) { mirror.TrySetException(ex); }
                });
        }
        catch (Exception ex) { mirror.TrySetException(ex); }
        // After 60 s this throws TimeoutException, but the load already started on the UI thread
        // keeps running.
        await mirror.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    // ─── the audit report (counted, uncounted, variance summary, the activity log) ──────────────

    static async Task<ValueTuple<int, string>> ReportEndpoint(int id, string actorId)
    {
        var audit = await LoadAuditAsync(id);
        if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
        var powers = await PowersForAsync(actorId);
        if (HideSystem(audit, powers))
            return PwaApiServer.Err(403, "This is a blind count — the result is shown to staff who can adjust stock.");
        var log = audit.More["log"] ?? new JArray();
        // A posted audit returns the result stored at posting time, not one rebuilt from today's
        // stock and costs.
        if (audit.Status == Posted && audit.More["result"] is JObject r)
        {
            if (!powers.ShowCost) StripCost(r);
            return Ok(new { audit = AuditDto(audit, powers), posted = true, result = r, log });
        }

        var list = SearchList();
        var items = ItemsByUid(list);
        var lines = await LoadLinesAsync(id);
        var counted = lines.Select(l =>
            ResultLine(l.Uid, l.ItemName, l.Label, l.VariantId, l.BatchNo,
                       l.SystemQty, l.CountedQty, UnitCost(items.GetValueOrDefault(l.Uid)),
                       items.GetValueOrDefault(l.Uid)?.Quantityin ?? "", l.CountedByName, false)).ToList();

        // Items in the audit's scope that were never scanned here. Those counted by an overlapping
        // audit are reported apart (countedElsewhere); of the rest, withStock/qty/value are the
        // items with stock that zeroing the uncounted would adjust.
        var uncounted = new JObject();
        var overlaps = new List<AuditRow>();
        try { overlaps = await OverlappingAuditsAsync(audit); } catch { /* report without the section */ }
        // Any failure in this section is reported as uncounted.error and the rest of the report is
        // still returned.
        try
        {
            var countedUids = new HashSet<string>(lines.Select(l => l.Uid), StringComparer.Ordinal);
            var countedElsewhere = await CountedUidsAsync(overlaps);
            var remaining = ScopeRows(list, audit).Where(x => !countedUids.Contains(x.UID)).ToList();
            var stock = await BulkStockAsync(audit.LocationId);
            var elsewhere = remaining.Where(x => countedElsewhere.Contains(x.UID)).ToList();
            remaining = remaining.Where(x => !countedElsewhere.Contains(x.UID)).ToList();
            // Items count as having stock when it is non-zero in either direction. Negative stock
            // lowers qty: stocks 5 and −2 give withStock 2 and qty 3.
            var withStock = remaining.Where(x => Math.Abs(StockTotal(stock, x.UID)) > Eps).ToList();
            uncounted["items"] = remaining.Count;
            uncounted["withStock"] = withStock.Count;
            uncounted["countedElsewhere"] = elsewhere.Count;
            uncounted["qty"] = withStock.Sum(x => StockTotal(stock, x.UID));
            if (powers.ShowCost) uncounted["value"] =
                Math.Round(withStock.Sum(x => StockTotal(stock, x.UID) * UnitCost(x.Item)), 2);
        }
        catch (Exception ex) { uncounted["error"] = ex.Message; }

        // The live report passes no zeroed lines, so its totals cover counted lines only, even
        // when posting would zero the uncounted.
        var report = Summarize(counted, new List<JObject>());
        report["lines"] = new JArray(counted);
        report["uncounted"] = uncounted;
        report["otherAudits"] = OverlapsJson(overlaps);
        report["zeroBlockedBy"] = overlaps.Any(IsOpenish)
            ? OverlapBlockMessage(audit, overlaps.Where(IsOpenish).ToList()) : "";
        if (!powers.ShowCost) StripCost(report);
        return Ok(new { audit = AuditDto(audit, powers), posted = false, result = report, log });
    }

    /// <summary>One result line. variance=counted−system; variance_value=variance×unit cost
    /// (negative = shrinkage). zeroed marks a line that is set to zero because it was not counted.</summary>
    static JObject ResultLine(string uid, string name, string label, string variantId, string batchNo,
        double system, double counted, double unitCost, string unit, string countedBy, bool zeroed) => new()
    {
        ["uid"] = uid, ["name"] = name, ["label"] = label, ["variantId"] = variantId, ["batchNo"] = batchNo,
        ["unit"] = unit, ["systemQty"] = system, ["countedQty"] = counted,
        ["variance"] = counted - system, ["unitCost"] = unitCost,
        ["varianceValue"] = Math.Round((counted - system) * unitCost, 2),
        ["countedBy"] = countedBy, ["zeroed"] = zeroed
    };

    static JObject Summarize(List<JObject> counted, List<JObject> zeroed)
    {
        // Zeroed lines count toward adjustments and gain/loss totals but never toward matched,
        // over or short.
        var all = counted.Concat(zeroed).ToList();
        return new JObject
        {
            ["countedLines"] = counted.Count,
            ["matched"] = counted.Count(o => Math.Abs(LineNumberOrZero(o, "variance")) < Eps),
            ["over"] = counted.Count(o => LineNumberOrZero(o, "variance") > Eps),
            ["short"] = counted.Count(o => LineNumberOrZero(o, "variance") < -Eps),
            ["zeroedLines"] = zeroed.Count,
            ["adjustedLines"] = all.Count(o => Math.Abs(LineNumberOrZero(o, "variance")) > Eps),
            ["qtyGain"] = all.Where(o => LineNumberOrZero(o, "variance") > 0).Sum(o => LineNumberOrZero(o, "variance")),
            ["qtyLoss"] = all.Where(o => LineNumberOrZero(o, "variance") < 0).Sum(o => LineNumberOrZero(o, "variance")),
            ["valueGain"] = Math.Round(all.Where(o => LineNumberOrZero(o, "varianceValue") > 0).Sum(o => LineNumberOrZero(o, "varianceValue")), 2),
            ["valueLoss"] = Math.Round(all.Where(o => LineNumberOrZero(o, "varianceValue") < 0).Sum(o => LineNumberOrZero(o, "varianceValue")), 2),
            ["netValue"] = Math.Round(all.Sum(o => LineNumberOrZero(o, "varianceValue")), 2)
        };
    }

    /// <summary>Remove the cost fields from a result's lines/totals for users who may not see
    /// costs.</summary>
    static void StripCost(JObject report)
    {
        foreach (var k in new[] { "valueGain", "valueLoss", "netValue" }) report.Remove(k);
        // "zeroed" appears only in stored posted results; the live report has only "lines".
        foreach (var arr in new[] { "lines", "zeroed" })
            if (report[arr] is JArray a)
                foreach (var o in a.OfType<JObject>()) { o.Remove("unitCost"); o.Remove("varianceValue"); }
        if (report["uncounted"] is JObject u) u.Remove("value");
    }

    /// <summary>Start posting an audit: json {narration, zeroUncounted}. The status moves from Open to
    /// Posting only once, and the adjustments run as one background job. Returns 202 with the audit.</summary>
    static async Task<ValueTuple<int, string>> PostEndpoint(int id, string body, string actorId, string actorName)
    {
        var audit = await LoadAuditAsync(id);
        if (audit == null) return PwaApiServer.Err(404, "Audit not found.");
        var powers = await PowersForAsync(actorId);
        if (!powers.CanPost) return PwaApiServer.Err(403,
            "Your PelbeVan privileges don't allow stock adjustment (User Privileges → Stock → Stock Adjustment).");
        if (ZendeRix.cs.PelbeVanDb.IsViewOnlyMode) return PwaApiServer.Err(403,
            "This PelbeVan is in view-only mode — stock cannot be adjusted from it.");
        if (audit.Status != Open) return PwaApiServer.Err(409,
            $"This audit is already {audit.Status.ToLowerInvariant()}.");
        // Without a loaded item list, no lines or costs can be built, so the request is refused
        // with 503.
        if (SearchList().Length == 0) return PwaApiServer.Err(503, ItemsNotLoaded);

        var req = ParseBody(body);
        var narration = ((string)req["narration"] ?? "").Trim();
        var zeroUncounted = req["zeroUncounted"]?.Value<bool>() ?? false;
        if (narration.Length == 0 && powers.NarrationMandatory)
            return PwaApiServer.Err(400, "Enter a narration for the stock adjustment.");
        // The narration is cut to 400 characters, not rejected.
        if (narration.Length > 400) narration = narration.Substring(0, 400);

        // Overlapping audits block the post only when uncounted items are to be zeroed.
        if (zeroUncounted)
        {
            var blocking = (await OverlappingAuditsAsync(audit)).Where(IsOpenish).ToList();
            if (blocking.Count > 0) return PwaApiServer.Err(409, OverlapBlockMessage(audit, blocking));
        }

        // Hold the job slot while the status is switched, so only one post of this audit can start.
        var gate = new TaskCompletionSource();
        // The slot is taken in memory before the status update, so two requests on this host
        // cannot both reach the claim; a second one gets 409 here without touching the database.
        if (!_postJobs.TryAdd(JobKey(id), gate.Task))
            return PwaApiServer.Err(409, "This audit is already being posted.");
        int claimed;
        try
        {
            // The `status`=Open condition is the claim across hosts. Zero affected rows means
            // another request or host already moved the audit out of Open.
            claimed = await PwaApiServer.ExecAsync(
                $"UPDATE `stock_audit` SET `status`='{Posting}', `moredetails`=JSON_SET(`moredetails`,'$.postError',''," +
                $"'$.narration','{PwaApiServer.Es(narration)}','$.zeroUncounted',{(zeroUncounted ? "true" : "false")}," +
                $"'$.postingHost','{PwaApiServer.Es(ThisHost)}') " +
                $"WHERE `id`={id} AND `status`='{Open}';");
        }
        catch
        {
            // If the claim throws, the slot is freed so the audit can be posted again later.
            _postJobs.TryRemove(JobKey(id), out _);
            throw;
        }
        if (claimed == 0)
        {
            _postJobs.TryRemove(JobKey(id), out _);
            return PwaApiServer.Err(409, "Someone else is already posting this audit.");
        }

        var jobKey = JobKey(id);
        // The placeholder is swapped for the real job. The job's finally block frees the slot, so
        // a new post is only accepted after this one ends.
        _postJobs[jobKey] = Task.Run(async () =>
        {
            try { await PostJobAsync(id, narration, zeroUncounted, actorId, actorName); }
            finally { _postJobs.TryRemove(jobKey, out _); }
        });
        // The placeholder is completed so anything awaiting the slot's earlier task does not wait
        // forever.
        gate.SetResult();
        // The audit is reloaded so the 202 reply shows the Posting status and the stored
        // narration.
        audit = await LoadAuditAsync(id);
        return (202, JsonConvert.SerializeObject(AuditDto(audit, powers)));
    }
}

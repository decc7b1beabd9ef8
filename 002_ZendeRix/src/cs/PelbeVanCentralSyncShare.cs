/*
 * Decides which groups of item master data a branch sends to and accepts from central sync, and
 * prompts for rack locations on received stock. BuildOutgoing strips every group the rules don't
 * send and tags the item with the granted keys. ApplyOnAccept reads those keys and restores, from
 * the local item, every group this branch refuses or the sender withheld. SaveSettingsAsync stores
 * the rules, and copies them into PelbevanPref._orgRules only after the write succeeds, which is
 * where Rules reads them.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Helper;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.cs;

public static class PelbeVanCentralSyncShare {
  /// <summary>
  /// The fields a branch can choose to share or keep local. A local group is simply
  /// stripped of its paths before the item is sent and put back afterwards on apply.
  /// </summary>
  public static readonly IReadOnlyList<CentralSyncShareGroup> Groups = new List<CentralSyncShareGroup> {
    new("barcode", "Barcode", "Item code / barcode", ["code"]),
    new("hsn", "HSN / SAC code", "Tax classification code", ["NameAli"]),
    new("description", "Description", "Item description", ["Description"]),
    new("sprice", "Selling prices", "Selling price, wholesale price, MRP, max discount",
      ["SellingPrice", "SellingPriceWtax", "SellingPrice1", "SellingPrice2", "MRP", "MaxDisc", "moredetails.moreDetials.ItemDISCMax"]),
    new("bprice", "Buying price & cost", "Buying price, average cost, last purchase cost",
      ["BuyingPrice", "BuyingPriceCtn", "cost", "moredetails.LastPurchaseCost"]),
    new("tax", "Tax", "Sales tax %, purchase tax %, cess",
      ["VAT", "moredetails.PurchaseTax", "moredetails.PurchaseTaxDiff", "moredetails.moreDetials.Cess"]),
    new("category", "Category", "Department, category, sub category", ["Category", "main", "sub"]),
    new("brand", "Brand, company & size", "Brand, company, size", ["Brand", "company", "size"]),
    new("supplier", "Supplier", "Default supplier", ["Supplier"]),
    new("stocklevels", "Stock levels", "Reorder level, min / max stock",
      ["ReorderLevel", "maxstock", "moredetails.StockDetails.MiniStock", "moredetails.StockDetails.MaxStock"]),
    new("image", "Image", "Item picture", ["moredetails.img"]),
    new("location", "Default & sale location", "Default stock location and which locations it sells from",
      ["Location", "moredetails.LocationId", "moredetails.SaleLocation", "moredetails.LocationIdList", "moredetails.ItemLocations"],
      DefaultSend: false, DefaultAccept: false),
    new("rack", "Rack location", "Where the item sits on the shelves",
      ["moredetails.StockDetails.RacLocation"], DefaultSend: false, DefaultAccept: false)
  };

  /// <summary>
  /// Read afresh on each use; with no org rules loaded, every group falls back to its DefaultSend
  /// and DefaultAccept.
  /// </summary>
  static CentralSyncShareRules Rules => PelbevanPref._orgRules?.CentralSyncShare ?? new();

  public static CentralSyncShareRules RulesFromOrgJson(string? orgJson) {
    try {
      // Null or blank text, a missing or non-object CentralSyncShare, and malformed JSON all yield
      // default rules.
      if (!string.IsNullOrWhiteSpace(orgJson) &&
          JObject.Parse(orgJson)["CentralSyncShare"] is JObject o)
        return o.ToObject<CentralSyncShareRules>() ?? new();
    } catch (JsonException) {
      // No saved opinion: fall back to the defaults.
    }
    return new();
  }

  /// <summary>
  /// Groups this branch keeps local: it refuses them, or the sender did not share
  /// them. These stay untouched.
  /// </summary>
  public static List<CentralSyncShareGroup> KeepLocalGroups(CentralSyncShareRules rules,
      IEnumerable<string>? senderShared) {
    var shared = senderShared == null
      ? null
      : new HashSet<string>(senderShared, StringComparer.OrdinalIgnoreCase);
    // The && binds tighter than ||, so a refused group is always kept local, and a sent list adds
    // the groups it lacks. Example: with default rules and a sender list of barcode and hsn, every
    // group except those two is kept; with no list, only the refused location and rack are kept.
    return Groups.Where(g => !rules.Accepts(g) || shared != null && !shared.Contains(g.Key)).ToList();
  }

  /// <summary>
  /// Example: mode "empty" with a rack of "  " prompts, "always" prompts whatever the rack, and any
  /// other mode never prompts.
  /// </summary>
  public static bool NeedsRackPrompt(string mode, string currentRack)
    => mode == "always" || (mode == "empty" && string.IsNullOrWhiteSpace(currentRack));

  /// <summary>
  /// Merges a rack location into the StockDetails sub-object only, leaving the
  /// other stock details untouched.
  /// </summary>
  public static string RackUpdateSql(string uid, string rack) {
    rack = (rack ?? "").Trim();
    // An empty rack becomes SQL NULL; JSON_MERGE_PATCH drops a member whose patch value is null,
    // so clearing the rack removes RacLocation from StockDetails.
    var value = rack.Length == 0 ? "NULL" : "'" + PelbeVanDb.MEs(rack) + "'";
    // Invalid or NULL moredetails is treated as an empty object, and a missing StockDetails as an
    // empty one, so the merge always has objects to work on.
    return "UPDATE `items` SET `moredetails` = JSON_SET(" +
           "IF(JSON_VALID(`moredetails`), `moredetails`, '{}'), " +
           "'$.StockDetails', JSON_MERGE_PATCH(" +
           "COALESCE(JSON_EXTRACT(IF(JSON_VALID(`moredetails`), `moredetails`, '{}'), '$.StockDetails'), JSON_OBJECT()), " +
           "JSON_OBJECT('RacLocation', " + value + "))) WHERE `UID` = '" + PelbeVanDb.MEs(uid) + "';";
  }

  public static string SettingsUpdateSql(CentralSyncShareRules share, bool shareVariants,
      bool acceptVariants, string rackPrompt) {
    var j = PelbeVanDb.MEs(JsonConvert.SerializeObject(share));
    // The JSON_VALID filter leaves a row with invalid moredetails untouched, so SaveSettingsAsync
    // first checks that such a row exists before using this statement.
    return "UPDATE `pelbevan_pref` SET `moredetails` = JSON_SET(`moredetails`, " +
           "'$.CentralSyncShare', CAST('" + j + "' AS JSON), " +
           "'$.CentralSyncShareVariants', CAST('" + (shareVariants ? "true" : "false") + "' AS JSON), " +
           "'$.CentralSyncAcceptVariants', CAST('" + (acceptVariants ? "true" : "false") + "' AS JSON), " +
           "'$.CentralSyncRackPrompt', '" + PelbeVanDb.MEs(rackPrompt) + "') " +
           "WHERE `mode` = 'OrgRules' AND JSON_VALID(`moredetails`);";
  }

  // ---------- transfer ----------

  /// <summary>
  /// Outgoing item: ungranted groups removed, the list of granted ones attached.
  /// </summary>
  public static object BuildOutgoing(ItemsMain item) {
    var rules = Rules;
    // With default rules location and rack are not sent, so this early return happens only when
    // the saved rules send every group; the item then carries no CentralShared list.
    if (Groups.All(rules.Sends)) return item;
    var jo = JObject.Parse(JsonConvert.SerializeObject(item, ZendeRixHelper.JsonSettings));
    var granted = new List<string>();
    foreach (var g in Groups) {
      if (rules.Sends(g)) { granted.Add(g.Key); continue; }
      // SelectToken follows the dotted path and its Parent is the owning property, so removing it
      // drops the key; a path absent from the item is skipped.
      foreach (var p in g.Paths)
        jo.SelectToken(p)?.Parent?.Remove();
    }
    // A missing or null moredetails is replaced by an empty object so the granted list always has
    // somewhere to go.
    if (jo["moredetails"] is not JObject md) jo["moredetails"] = md = new JObject();
    md["CentralShared"] = JArray.FromObject(granted);
    return jo;
  }

  /// <summary>
  /// Incoming item with the non-granted groups put back from the local row.
  /// CentralShared is dealt with here and never survives onto the saved row.
  /// </summary>
  public static ItemsMain ApplyOnAccept(ItemsMain incoming, ItemsMain? local) {
    var rules = Rules;
    var shared = incoming.moredetails?.CentralShared;
    // The sender's list is read before it is cleared, so it steers this merge without being saved.
    if (incoming.moredetails != null) incoming.moredetails.CentralShared = null;
    var keep = KeepLocalGroups(rules, shared);
    // Nothing to keep local: the incoming item is used as received.
    if (keep.Count == 0) return incoming;
    var jo = JObject.Parse(JsonConvert.SerializeObject(incoming, ZendeRixHelper.JsonSettings));
    // With no local item the source is null, so CopyPath only removes the kept-local paths and the
    // new item arrives without them.
    var src = local == null
      ? null
      : JObject.Parse(JsonConvert.SerializeObject(local, ZendeRixHelper.JsonSettings));
    foreach (var g in keep)
      foreach (var p in g.Paths)
        CopyPath(src, jo, p);
    // CentralVariants is taken from the incoming object and set again on the rebuilt one, so it
    // ends up with the incoming value after the JSON round trip.
    var variants = incoming.moredetails?.CentralVariants;
    var merged = JsonConvert.DeserializeObject<ItemsMain>(jo.ToString()) ?? incoming;
    if (merged.moredetails != null) merged.moredetails.CentralVariants = variants;
    return merged;
  }

  static void CopyPath(JObject? source, JObject target, string path) {
    var token = source?.SelectToken(path);
    // The target value is removed first, so a path missing from the source ends up absent rather
    // than keeping the sender's value.
    target.SelectToken(path)?.Parent?.Remove();
    if (token == null) return;
    var parts = path.Split('.');
    var cur = target;
    // Builds or replaces each intermediate object. Example: moredetails.StockDetails.RacLocation
    // creates moredetails and StockDetails when they are missing or not objects, then sets
    // RacLocation.
    for (var i = 0; i < parts.Length - 1; i++) {
      if (cur[parts[i]] is not JObject next) {
        next = new JObject();
        cur[parts[i]] = next;
      }
      cur = next;
    }
    // DeepClone keeps the copied token separate from the source tree.
    cur[parts[^1]] = token.DeepClone();
  }

  // ---------- rack prompt ----------

  /// <summary>
  /// Picks the incoming lines that need a rack location. Runs against the local
  /// item, because the received row only has a rack if the sender shared it.
  /// </summary>
  public static async Task PromptRackLocationsAsync(IEnumerable<ItemsModel.StockTransSingle> lines) {
    var mode = PelbevanPref._orgRules?.CentralSyncRackPrompt ?? "never";
    // Any mode other than these two, including the default "never", shows no prompt.
    if (mode != "empty" && mode != "always") return;
    if (SmokeHarness.SuppressDialogs) return;
    var locals = new Dictionary<string, ItemsMain>(StringComparer.OrdinalIgnoreCase);
    // Local items are indexed by uidx, ignoring case; TryAdd keeps the first item when uids
    // repeat.
    foreach (var m in ItemsModel._itemList.ItemList)
      if (!string.IsNullOrEmpty(m.uidx)) locals.TryAdd(m.uidx, m);
    var rows = new List<CentralSyncRackRow>();
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var l in lines) {
      var it = l.SelectedItem;
      // Each item appears once, with the quantity of its first line; lines with no item or no uid
      // are skipped.
      if (it == null || string.IsNullOrEmpty(it.uidx) || !seen.Add(it.uidx)) continue;
      // An item not yet held locally is judged by the received copy itself.
      if (locals.TryGetValue(it.uidx, out var loc)) it = loc;
      var rack = it.moredetails?.StockDetails?.RacLocation ?? "";
      if (!NeedsRackPrompt(mode, rack)) continue;
      rows.Add(new CentralSyncRackRow(it, rack, l.quantity));
    }
    // With no rows, neither the suggestions nor the dialog are loaded.
    if (rows.Count == 0) return;
    var suggestions = await LoadRackSuggestionsAsync();
    var vm = new CentralSyncRackLocationVM(rows, suggestions);
    await PelbeVanMainHelper2.GetService().CentralSyncRackLocations(vm);
    // The dialog call is awaited, so Saved reflects Save or Skip; Skip writes nothing.
    if (vm.Saved) await SaveRackLocationsAsync(rows);
  }

  static async Task<List<string>> LoadRackSuggestionsAsync() {
    // Rack values actually in use plus every configured stock location, as a
    // suggestion list only - the field stays free-typed.
    var racks = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var m in ItemsModel._itemList.ItemList) {
      var r = m.moredetails?.StockDetails?.RacLocation;
      if (!string.IsNullOrWhiteSpace(r)) racks.Add(r.Trim());
    }
    // Existing racks come first in sorted order, then tree paths in depth-first order, parents
    // before children, that no existing rack already matches ignoring case.
    var result = racks.ToList();
    try {
      var paths = new List<string>();
      void Walk(IEnumerable<LocationTreeNode> nodes) {
        foreach (var n in nodes) {
          // Main-stock nodes add no path, but their children are still walked.
          if (!n.IsMainStock) paths.Add(n.Path);
          Walk(n.Children);
        }
      }
      Walk(await LocationTreeStore.LoadTreeAsync("", "Main Stock"));
      result.AddRange(paths.Where(p => !racks.Contains(p)));
    } catch {
      // No location tree: the suggestion list just falls back to existing values.
    }
    return result;
  }

  static async Task SaveRackLocationsAsync(List<CentralSyncRackRow> rows) {
    var sql = new List<string>();
    foreach (var r in rows) {
      var rack = (r.NewRack ?? "").Trim();
      // Both sides are trimmed, so a current rack of " A1 " and a new rack of "A1" count as
      // unchanged and are skipped.
      if (rack == r.CurrentRack.Trim()) continue;
      sql.Add(RackUpdateSql(r.Item.uidx!, rack));
      r.Item.moredetails ??= new();
      r.Item.moredetails.StockDetails ??= new();
      r.Item.moredetails.StockDetails.RacLocation = rack;
    }
    if (sql.Count == 0) return;
    // All updates go to the database as one joined string in a single call; the count shown is the
    // number of changed items.
    var ok = await PelbeVanDb.MySQLWorkAsync(string.Join(" ", sql));
    if (ok) MessageBox2.GetService().ShowS($"Rack location saved for {sql.Count} item(s).", "Rack location");
    else MessageBox2.GetService().ShowE("Could not save the rack locations. Set them from Item Master.", "Rack location");
  }

  // ---------- settings ----------

  public static async Task<bool> SaveSettingsAsync(CentralSyncShareRules share, bool shareVariants,
      bool acceptVariants, string rackPrompt) {
    var org = PelbevanPref._orgRules!;
    bool ok;
    // Counts OrgRules rows whose moredetails is valid JSON, which are the only rows
    // SettingsUpdateSql can patch.
    var exists = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
      "SELECT COUNT(*) FROM `pelbevan_pref` WHERE `mode` = 'OrgRules' AND JSON_VALID(`moredetails`);"));
    if (exists > 0) {
      // Patches just the four settings in place, keeping the other stored org rules.
      ok = await PelbeVanDb.MySQLWorkAsync(SettingsUpdateSql(share, shareVariants, acceptVariants, rackPrompt));
    } else {
      // With no patchable row, a copy of the in-memory org rules with the new values is written as
      // the whole row, nulls omitted, and loops in the object graph are skipped.
      var o = org.DeepCopy();
      o.CentralSyncShare = share.Copy();
      o.CentralSyncShareVariants = shareVariants;
      o.CentralSyncAcceptVariants = acceptVariants;
      o.CentralSyncRackPrompt = rackPrompt;
      var j = JsonConvert.SerializeObject(o, new JsonSerializerSettings {
        NullValueHandling = NullValueHandling.Ignore,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
      });
      ok = await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("OrgRules", PelbeVanDb.MEs(j)));
    }
    // On a failed write the in-memory rules stay as they were.
    if (!ok) return false;
    // Updating the in-memory rules makes later BuildOutgoing and ApplyOnAccept calls use the new
    // settings through Rules.
    org.CentralSyncShare = share.Copy();
    org.CentralSyncShareVariants = shareVariants;
    org.CentralSyncAcceptVariants = acceptVariants;
    org.CentralSyncRackPrompt = rackPrompt;
    PelbeVanItemHelper.InsertUserLogs("", 0, "Central Sync share settings", "pelbevan_pref", "Orgenization Rules");
    return true;
  }
}
